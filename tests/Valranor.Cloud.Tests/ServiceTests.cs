using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.ServiceModel;
using System.Text;
using Valranor.Cloud.Web.ActionServiceReference;
using Xunit;
using Record = Valranor.Cloud.Web.ActionServiceReference.Record;

namespace Valranor.Cloud.Tests
{
    /// <summary>
    /// The service instance as the host runs it: run/service, with its configuration plus two proxy
    /// levels and one allowed origin.
    /// </summary>
    public sealed class ServiceInstance : HostInstance
    {
        public ServiceInstance() : base("WEB", RunDir + "service/", Config(), "Valranor.Cloud.Services.ServiceModule, Valranor.Cloud.Services")
        {
        }

        private static string Config()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, File.ReadAllText(RunDir + "service/AppDomain.exe.config").Replace("<appSettings>",
                "<appSettings><add key=\"ProxyLevels\" value=\"2\" /><add key=\"AllowedOrigins\" value=\"http://a.example, http://b.example\" />"));
            return file;
        }

        public HttpResponseMessage Send(string method, string path, string body, params string[] headers)
        {
            var message = new HttpRequestMessage(new HttpMethod(method), Url + path);
            if (body != null)
                message.Content = new StringContent(body, Encoding.UTF8, "application/json");
            for (int i = 0; i < headers.Length; i += 2)
                message.Headers.Add(headers[i], headers[i + 1]);
            return Client.SendAsync(message).Result;
        }

        public string Perform(string body, params string[] headers) => Send("POST", "rest-action.svc/perform", body, headers).Content.ReadAsStringAsync().Result;
    }

    public class ServiceTests : IClassFixture<ServiceInstance>
    {
        private const string LicenseStop = "The type initializer for 'LicenseStore' threw an exception.";
        private readonly ServiceInstance service;

        public ServiceTests(ServiceInstance service) => this.service = service;

        [Fact]
        public void EveryClientReachesTheDirector()
        {
            // The web module's SOAP client, with a Filter in a field.
            var client = new ActionServiceClient(new BasicHttpBinding(), new EndpointAddress(service.Url + "action.svc"));
            var filter = new Filter { Operator = FilterOperator.Or, Conditions = new[] { new Condition { FieldName = "Name", Values = new object[] { "demo" } } } };
            var response = client.Perform(new ActionRequest { ActionName = "find", SessionId = "abcd", Input = new Record { EntityName = "Domain", Fields = new[] { new Field { Key = "Filter", Value = filter } } } });
            Assert.Equal(LicenseStop, response.ErrorMessage);

            // A RalvoRia and a Zenmero program over REST, each sending a Filter.
            using (var run = new SolutionRun())
            {
                var result = run.Run("Finance.ProfitAndLoss", "{\"StartDate\":\"2026-01-01\",\"EndDate\":\"2026-12-31\"}", service.Url + "x");
                Assert.Contains(LicenseStop, result.Out + result.Error);
                result = run.Run("Payroll.CalculatePayslip", "{\"PayslipId\":\"p1\"}", service.Url + "x");
                Assert.Contains(LicenseStop, result.Out + result.Error);
                Assert.DoesNotContain("WebException", result.Error);
            }

            // The API: an entity and an action under a domain, the session in a header.
            var api = service.Send("POST", "api/demo/Finance_Account/RetrieveRecord", "{\"Id\":\"1\"}", "x-whiteprint-sessionid", "abcd");
            Assert.Equal(HttpStatusCode.BadRequest, api.StatusCode);
            Assert.Contains(LicenseStop, api.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void RequestHandlerChecksTheRequest()
        {
            // A preflight is answered by the CORS headers alone; an origin is echoed only when allowed.
            var preflight = service.Send("OPTIONS", "rest-action.svc/perform", null, "Origin", "http://b.example");
            Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
            Assert.Equal("http://b.example", string.Join(",", preflight.Headers.GetValues("Access-Control-Allow-Origin")));
            Assert.Contains("POST", string.Join(",", preflight.Headers.GetValues("Access-Control-Allow-Methods")));
            preflight = service.Send("OPTIONS", "api/demo/Session/Create", null, "Origin", "http://c.example");
            Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
            Assert.False(preflight.Headers.Contains("Access-Control-Allow-Origin"));
            Assert.True(preflight.Headers.Contains("Access-Control-Allow-Credentials"));

            Assert.Contains("The request names no action.", service.Perform("{\"SessionId\":\"abcd\",\"Input\":{\"EntityName\":\"Users\"}}"));
            Assert.Contains("The request has no input record.", service.Perform("{\"ActionName\":\"find\"}"));
            Assert.Contains("The entity name is not valid.", service.Perform("{\"ActionName\":\"find\",\"Input\":{\"EntityName\":\"..\\/Users\"}}"));
            Assert.Contains("The entity name is not valid.", service.Perform("{\"ActionName\":\"find\",\"Input\":{\"EntityName\":\"\"}}"));
        }

        [Fact]
        public void ClientAddressComesFromForwardedHeaders()
        {
            // Signing in to the Main application answers with the caller's address.
            const string SignIn = "{\"ActionName\":\"AUTHENTICATE\",\"Input\":{\"EntityName\":\"Users\",\"Fields\":[{\"Key\":\"DomainName\",\"Value\":\"demo\"},{\"Key\":\"Application\",\"Value\":\"Main\"}]}}";
            Assert.Contains("\"Output\":\"127.0.0.1\"", service.Perform(SignIn));
            Assert.Contains("\"Output\":\"10.0.0.9\"", service.Perform(SignIn, "X-Real-IP", "10.0.0.9"));
            // With two proxy levels, the second address from the end of the forwarded list.
            Assert.Contains("\"Output\":\"10.0.0.2\"", service.Perform(SignIn, "X-Forwarded-For", "10.0.0.1,10.0.0.2,10.0.0.3"));
            Assert.Contains("\"Output\":\"10.0.0.5\"", service.Perform(SignIn, "X-Original-Forwarded-For", "10.0.0.5", "X-Forwarded-For", "10.0.0.1,10.0.0.2"));
        }
    }
}

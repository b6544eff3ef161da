using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Valranor.Cloud.Tests
{
    /// <summary>
    /// The install instance as the host runs it: run/install, its data folders given as full paths,
    /// two invite codes, and Activate pointed at the licence server stand-in, started beside it.
    /// </summary>
    public sealed class InstallInstance : HostInstance
    {
        private static Process licenceServer;

        public InstallInstance() : base("NET", RunDir + "install/", Config(), "Valranor.Cloud.WebInstall.MainModule, Valranor.Cloud.WebInstall")
        {
        }

        private static string Config()
        {
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var licenceUrl = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            licenceServer = Process.Start(new ProcessStartInfo("mono", "\"" + RunDir + "LicenceServer.exe\" " + licenceUrl) { UseShellExecute = false, RedirectStandardOutput = true });
            licenceServer.StandardOutput.ReadLine();
            var file = Path.GetTempFileName();
            File.WriteAllText(file, File.ReadAllText(RunDir + "install/AppDomain.exe.config")
                .Replace("value=\"install/App_Data/\"", "value=\"" + RunDir + "install/App_Data/\"")
                .Replace("http://127.0.0.1:8083/activate", licenceUrl + "activate")
                .Replace("<appSettings>", "<appSettings><add key=\"AvailableInviteCodes\" value=\"|A1|B2|\" />"));
            return file;
        }

        /// <summary>
        /// The captcha cookie for the text, as Captcha.ashx sets it.
        /// </summary>
        public static string CaptchaCookie(string text) => "CaptchaRequestId=" + BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text)));

        public HttpResponseMessage Post(string path, string cookie, params string[] form)
        {
            var fields = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < form.Length; i += 2)
                fields.Add(new KeyValuePair<string, string>(form[i], form[i + 1]));
            var message = new HttpRequestMessage(HttpMethod.Post, Url + path) { Content = new FormUrlEncodedContent(fields) };
            if (cookie != null)
                message.Headers.Add("Cookie", cookie);
            return Client.SendAsync(message).Result;
        }

        public override void Dispose()
        {
            base.Dispose();
            licenceServer.Kill();
        }
    }

    public class InstallTests : IClassFixture<InstallInstance>
    {
        private readonly InstallInstance install;

        public InstallTests(InstallInstance install) => this.install = install;

        private static string Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        [Fact]
        public void ServesTheInstallPages()
        {
            // The store lists a tile for each app of the shipped Configuration.xml.
            var store = Text(install.Get(""));
            Assert.Contains("<div class=\"linkTitle\">Valranor Cloud</div>", store);
            Assert.Contains("<div class=\"storeNote\">", store);
            Assert.Equal(2, store.Split(new[] { "<div class=\"box\">" }, StringSplitOptions.None).Length - 1);

            var captcha = install.Get("Captcha.ashx");
            Assert.Equal("image/jpeg", captcha.Content.Headers.ContentType.MediaType);
            Assert.StartsWith("CaptchaRequestId=", string.Join(";", captcha.Headers.GetValues("Set-Cookie")));

            Assert.Contains("<input name='txtDomainName'", Text(install.Get("RegisterDomain.ashx")));
            var system = Text(install.Get("RegisterSystem.ashx"));
            Assert.StartsWith("<!DOCTYPE html ><html lang='en'><head><title>", system);
            Assert.Equal(28, system.Split(new[] { "<li>" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("<input name='txtActivationCode'", Text(install.Get("Activate.ashx")));

            // Activation goes to the licence server, which refuses it.
            var activate = Text(install.Post("Activate.ashx", InstallInstance.CaptchaCookie("XY34Z"), "txtEmail", "a@b.example", "txtActivationCode", "C1", "txtCaptcha", "xy34z"));
            Assert.Contains("The Activation Code could not activate the system.", activate);
        }

        [Fact]
        public void RegisterDomainChecksItsInput()
        {
            // A code not in the list, then a wrong captcha, are refused with the page's own
            // message; the form comes back filled, without the code and the captcha text.
            var page = Text(install.Post("RegisterDomain.ashx", InstallInstance.CaptchaCookie("AB12C"), "txtEmail", "a@b.example", "txtDomainName", "acme", "txtInviteCode", "C3", "txtCaptcha", "ab12c"));
            Assert.Contains("The Invite Code must be provided.", page);
            Assert.Contains("value = \"acme\"", page);
            Assert.DoesNotContain("\"txtInviteCode\"", page);
            page = Text(install.Post("RegisterDomain.ashx", InstallInstance.CaptchaCookie("AB12C"), "txtDomainName", "acme", "txtInviteCode", "B2", "txtCaptcha", "ab12d"));
            Assert.Contains("CAPTCHA is incorrect.", page);
            Assert.Contains("CAPTCHA is incorrect.", Text(install.Post("RegisterDomain.ashx", null, "txtInviteCode", "B2", "txtCaptcha", "ab12c")));
            // With both right, the domain installer runs until its first hidden string.
            Assert.Equal(HttpStatusCode.InternalServerError, install.Post("RegisterDomain.ashx", InstallInstance.CaptchaCookie("AB12C"), "txtDomainName", "acme", "txtInviteCode", "B2", "txtCaptcha", "ab12c").StatusCode);
            // A solved captcha is used up: the same cookie and text again are refused.
            Assert.Contains("CAPTCHA is incorrect.", Text(install.Post("RegisterDomain.ashx", InstallInstance.CaptchaCookie("AB12C"), "txtDomainName", "acme", "txtInviteCode", "B2", "txtCaptcha", "ab12c")));
        }

        [Fact]
        public void SolutionServesUsfFilesByName()
        {
            var response = install.Get("Solution.ashx?name=Support.usf");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(File.ReadAllBytes(HostInstance.RunDir + "install/App_Data/Modules/Support.usf"), response.Content.ReadAsByteArrayAsync().Result);
            Assert.Equal(HttpStatusCode.NotFound, install.Get("Solution.ashx?name=Missing.usf").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, install.Get("Solution.ashx?name=Support.zip").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, install.Get("Solution.ashx?name=Modules%2FSupport.usf").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, install.Get("Solution.ashx").StatusCode);
        }
    }
}

using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Valranor.Cloud.Web.ActionServiceReference;
using Xunit;

namespace Valranor.Cloud.Tests
{
    /// <summary>
    /// The web instance as the host runs it: run/web with its own configuration.
    /// </summary>
    public sealed class WebInstance : HostInstance
    {
        public WebInstance() : base("NET", RunDir + "web/", RunDir + "web/AppDomain.exe.config", "Valranor.Cloud.Web.MainModule, Valranor.Cloud.Web")
        {
        }
    }

    /// <summary>
    /// The web instance with its file store on: run/web with the store's two settings set.
    /// </summary>
    public sealed class StoreWebInstance : HostInstance
    {
        public StoreWebInstance() : base("NET", RunDir + "web/", WriteConfig(), "Valranor.Cloud.Web.MainModule, Valranor.Cloud.Web")
        {
        }

        private static string WriteConfig()
        {
            var configFile = Path.GetTempFileName();
            File.WriteAllText(configFile, File.ReadAllText(RunDir + "web/AppDomain.exe.config").Replace("<add key=\"file-store-enabled\" value=\"false\" />",
                "<add key=\"file-store-enabled\" value=\"true\" /><add key=\"file-store-expire-seconds\" value=\"60\" />"));
            return configFile;
        }
    }

    public class WebTests : IClassFixture<WebInstance>
    {
        private readonly WebInstance web;

        public WebTests(WebInstance web) => this.web = web;

        [Fact]
        public void RoutesRequests()
        {
            // "/" goes to the site page of the configured domain, which cannot reach the service here.
            var response = web.Get("");
            Assert.Contains("Domain name or site doesn't exist", response.Content.ReadAsStringAsync().Result);
            // A handler under a domain is served as the handler itself.
            Assert.Equal("joy of code happening here", web.Get("demo/Hist.ashx").Content.ReadAsStringAsync().Result);
            // A bare segment gets a trailing slash.
            response = web.Get("demo");
            Assert.Equal(HttpStatusCode.MovedPermanently, response.StatusCode);
            Assert.Equal("/demo/", response.Headers.Location.OriginalString);
            // The first segments listed in DefaultRoot are served as files.
            response = web.Get("Attachment/Resource/ContentType.xml");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("text/xml", response.Content.Headers.ContentType.MediaType);
        }

        [Fact]
        public void DrawsAndChecksCaptcha()
        {
            var response = web.Get("Draw.ashx?turing=t1&width=200&height=50");
            Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
            Assert.Matches("^TURING_VALUE_t1=([0-9A-F]{2}-){31}[0-9A-F]{2}", response.Headers.GetValues("Set-Cookie").Single());

            var cookie = "TURING_VALUE_t2=" + BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("AB12C")));
            response = web.Get("Draw.ashx?turing=t2&mode=TuringCaptchaValidate&captchaText=ab12c", cookie);
            Assert.Equal("success", response.Content.ReadAsStringAsync().Result);
            Assert.Equal(HttpStatusCode.BadRequest, web.Get("Draw.ashx?turing=t2&mode=TuringCaptchaValidate&captchaText=ab12d", cookie).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, web.Get("Draw.ashx?turing=t2&mode=TuringCaptchaValidate&captchaText=ab12c").StatusCode);

            // A size past the largest is drawn at the largest: the PNG header's width is 1024.
            var png = web.Get("Draw.ashx?text=Ab&width=40000&height=40000").Content.ReadAsByteArrayAsync().Result;
            Assert.Equal(new byte[] { 0, 0, 4, 0 }, png.Skip(16).Take(4).ToArray());

            // A square captcha's text is fitted to its width, so its sky-blue glyphs stand in a band well below its height.
            using (var square = new System.Drawing.Bitmap(web.Get("Draw.ashx?turing=t3&width=60&height=60").Content.ReadAsStreamAsync().Result))
                Assert.InRange(Enumerable.Range(0, 60).Count(y => Enumerable.Range(0, 60).Any(x => square.GetPixel(x, y).B - square.GetPixel(x, y).R > 40)), 1, 20);
        }

        [Fact]
        public void ServesAndRendersStoredFiles()
        {
            using (var store = new StoreWebInstance())
            {
                // FileStore/<app>/<path>/<name>/<file>.<time>; the handler keeps text gzipped there.
                var folder = HostInstance.RunDir + "web/Attachment/FileStore/Account/r1/";
                Directory.CreateDirectory(folder);
                using (var gzip = new GZipStream(File.Create(folder + "note.txt.2026-12-14T07_00_00Z"), CompressionMode.Compress))
                    gzip.Write(Encoding.UTF8.GetBytes("a plain note"), 0, 12);
                File.WriteAllText(folder + "page._tmplscriban.2026-12-14T07_00_00Z", "Hello {{ Entity }} {{ RID }}: {{ for i in 1..3 }}[{{ i * 2 }}]{{ end }}");

                var response = store.Get("demo/File.ashx?path=Account&name=r1&file=note.txt");
                Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);
                Assert.Equal("a plain note", new StreamReader(new GZipStream(response.Content.ReadAsStreamAsync().Result, CompressionMode.Decompress)).ReadToEnd());
                Assert.Equal("Hello Account r1: [2][4][6]", store.Get("demo/File.ashx?path=Account&name=r1&file=page._tmplscriban").Content.ReadAsStringAsync().Result);
            }
        }

        [Fact]
        public void ParsesFilterSyntax()
        {
            var filter = QueryStringParser.BuildFilter("name=*smith*&age=>5&age=<9&flag=!true&tag=|a|b|&code=x&&y&city=Ha*");
            Assert.Equal(FilterOperator.And, filter.Operator);
            var conditions = filter.Conditions.Select(c => c.FieldName + (c.IsNot ? "!" : "") + c.Operator + ":" + string.Join(",", c.Values ?? new object[0]));
            Assert.Equal(new[] { "nameContains:smith", "ageGreaterThanEqual:5", "ageLessThanEqual:9", "flag!IsTrue:", "tagIn:a,b", "codeEqual:x&y", "cityBeginsWith:Ha" }, conditions);
            Assert.Null(QueryStringParser.BuildFilter(""));

            var fields = new[] { "Name" };
            Assert.Equal("name", QueryStringParser.ParseCondition("name=\"x\"", fields).FieldName);
            var unknown = QueryStringParser.ParseCondition("other=x", fields);
            Assert.Equal(ConditionOperator.Contains, unknown.Operator);
            Assert.Equal("other=x", unknown.Values[0]);
            Assert.Equal("a=b", QueryStringParser.ParseCondition("\"a=b\"", fields).Values[0]);
        }
    }
}

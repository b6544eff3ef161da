using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Valranor.Cloud.Tests
{
    /// <summary>
    /// Starts a solution program the way the platform does, "mono Program.exe '<json>'", against a
    /// listener that records what the program posts and answers each post with one JSON reply.
    /// </summary>
    public sealed class SolutionRun : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly List<string> Posts = new List<string>();
        public readonly string ServiceUrl;
        public string Reply = "{\"ErrorMessage\":null,\"Output\":\"1\"}";

        public SolutionRun()
        {
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            ServiceUrl = url + "service/Program.ashx";
            listener.Prefixes.Add(url);
            listener.Start();
            listener.BeginGetContext(Answer, null);
        }

        private void Answer(IAsyncResult result)
        {
            try
            {
                var context = listener.EndGetContext(result);
                listener.BeginGetContext(Answer, null);
                lock (Posts)
                    Posts.Add(context.Request.Url.AbsolutePath + " " + new StreamReader(context.Request.InputStream).ReadToEnd());
                var reply = Encoding.UTF8.GetBytes(Reply);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }

        /// <summary>
        /// Runs the program with the JSON object, whose SessionId and ServiceUrl (this listener's, unless
        /// another is given) are added here, and returns stdout and stderr.
        /// </summary>
        public (string Out, string Error) Run(string program, string json, string serviceUrl = null)
        {
            json = "{\"SessionId\":\"s1s1\",\"ServiceUrl\":\"" + (serviceUrl ?? ServiceUrl) + "\"," + json.TrimStart('{');
            var start = new ProcessStartInfo("mono", "\"" + HostInstance.RunDir + "solutions/" + program + "/" + program + ".exe\" \"" + json.Replace("\"", "\\\"") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (output, error.Result);
            }
        }

        public void Dispose() => listener.Close();
    }

    public class SolutionTests
    {
        [Fact]
        public void ActivityRecurrenceWalksDatesAndRefusesBadSeries()
        {
            using (var run = new SolutionRun())
            {
                const string Weekly = "{\"IsRecurring\":\"True\",\"Frequency\":\"2\",\"RecursEveryNWeeks\":\"2\",\"OnMonday\":\"true\",";
                Assert.Equal("Invalid Frequency", run.Run("Business.ActivityRecurrence", "{\"IsRecurring\":\"true\",\"Frequency\":\"5\"}").Error);
                Assert.Equal("Invalid Date Range", run.Run("Business.ActivityRecurrence", Weekly + "\"SeriesStartDate\":\"2026-02-01\",\"SeriesEndDate\":\"2026-01-01\"}").Error);
                Assert.Equal("No Occurance", run.Run("Business.ActivityRecurrence", Weekly + "\"SeriesStartDate\":\"2026-01-06\",\"SeriesEndDate\":\"2026-01-11\"}").Error);
                Assert.Equal("Too Many Occurance, Max Allowed Series End Date 2026 Feb 19", run.Run("Business.ActivityRecurrence",
                    "{\"IsRecurring\":\"True\",\"Frequency\":\"1\",\"RecursEveryNDays\":\"1\",\"OnMonday\":\"true\",\"OnTuesday\":\"true\",\"OnWednesday\":\"true\",\"OnThursday\":\"true\",\"OnFriday\":\"true\",\"OnSaturday\":\"true\",\"OnSunday\":\"true\",\"SeriesStartDate\":\"2026-01-01\",\"SeriesEndDate\":\"2026-06-01\"}").Error);
                Assert.Empty(run.Posts);

                // Every second week on Monday: each date is created as one Business_Activity.
                var result = run.Run("Business.ActivityRecurrence", Weekly + "\"Subject\":\"Call\",\"SeriesStartDate\":\"2026-01-05\",\"SeriesEndDate\":\"2026-02-16\"}");
                Assert.Equal("", result.Error);
                Assert.Equal(4, run.Posts.Count);
                Assert.All(run.Posts, p => Assert.StartsWith("/service/rest-action.svc/perform {\"ActionName\":\"CreateRecord\"", p));
                var dates = string.Join(" ", run.Posts.ConvertAll(p => p.Substring(p.IndexOf("\"DueDate\",\"Value\":\"") + 19, 10)));
                Assert.Equal("2026-01-05 2026-01-19 2026-02-02 2026-02-16", dates);

                // Monthly on day 31: each shorter month gets its last day, not a day of the next.
                run.Posts.Clear();
                run.Run("Business.ActivityRecurrence", "{\"IsRecurring\":\"True\",\"Frequency\":\"3\",\"RecursEveryNMonths\":\"1\",\"DayOfMonth\":\"1\",\"CalendarDay\":\"31\",\"SeriesStartDate\":\"2026-02-10\",\"SeriesEndDate\":\"2026-06-30\"}");
                dates = string.Join(" ", run.Posts.ConvertAll(p => p.Substring(p.IndexOf("\"DueDate\",\"Value\":\"") + 19, 10)));
                Assert.Equal("2026-02-28 2026-03-31 2026-04-30 2026-05-31 2026-06-30", dates);
            }
        }

        [Fact]
        public void ProgramsCheckTheirInputBeforeCallingTheService()
        {
            using (var run = new SolutionRun())
            {
                Assert.Equal("Please select a lead record", run.Run("Business.ConvertLead", "{\"CreateContact\":true}").Error);
                Assert.Equal("Please select single lead record", run.Run("Business.ConvertLead", "{\"LeadIds\":\"a,b\"}").Error);
                Assert.Equal("Please select an Invoice!", run.Run("FinancePurchase.RecordTransaction", "{}").Error);
                Assert.Equal("Please select a campaign!", run.Run("Marketing.LaunchCampaign", "{}").Error);
                Assert.Equal("Please select a direct marketing campaign!", run.Run("Marketing.LaunchCampaign", "{\"CampaignId\":\"c1\",\"CampaignType\":\"1\"}").Error);
                Assert.Equal("Please select a Employee Id!", run.Run("Payroll.CalculateAttendance", "{}").Error);
                // An alert rule that is not a published type-10 rule, and an activity that is not a
                // sent e-mail, end quietly.
                Assert.Equal(("", ""), run.Run("GPSVT.SendUserAlert", "{\"AlertRuleType\":\"10\",\"AlertRuleState\":\"Draft\"}"));
                Assert.Equal(("", ""), run.Run("Business.ActivityEmailSend", "{\"ActivityType\":\"Email\",\"EmailState\":\"Draft\"}"));
                Assert.Empty(run.Posts);
            }
        }
    }
}

/*
 * Serves solution module files as downloads from the Modules folder under the configured solution
 * path. The name query value must end in .usf, in any case, and contain no directory separator, or
 * the response is 400. A file that does not exist gives 404; otherwise the whole file is sent as
 * an attachment.
 */
using System;
using System.Configuration;
using System.IO;
using System.Web;
using System.Web.SessionState;
using Valranor.Cloud.AppBase;
using AppContext = Valranor.Cloud.AppBase.AppContext;

namespace Valranor.Cloud.WebInstall.Handlers
{
    /// <summary> The Worker for Solution Logo, files and events
    /// </summary>
    public class Solution : IHttpHandler
    {
        #region Property Members

        private static readonly string SolutionPath;

        static Solution()
        {
            SolutionPath = ConfigurationManager.AppSettings["operation.solutionpath"];

            // A trailing separator is added so the concatenation below forms a path, for example
            // "C:\sol" becomes "C:\sol\Modules\X.usf". When the setting is missing, the path stays
            // null and the file path becomes the relative "Modules\X.usf".
            if (!String.IsNullOrEmpty(SolutionPath) && SolutionPath[SolutionPath.Length - 1] != Path.DirectorySeparatorChar)
            {
                SolutionPath += Path.DirectorySeparatorChar;
            }
        }

        #endregion

        #region IHttpHandler Members

        /// <summary> Gets a value indicating whether another request can use the <see cref="IHttpHandler"/> instance.
        /// </summary>
        public bool IsReusable => true;

        /// <summary> Processes the requests from the client.
        /// </summary>
        /// <param name="context"> The context.</param>
        public void ProcessRequest(HttpContext context)
        {
            ProcessRequest(AppContext.Current);
        }

        private static void ProcessRequest(AppContext context)
        {
            var querystring = context.Request.QueryString;
            var fileName = querystring["name"];

            if (String.IsNullOrEmpty(fileName) || !fileName.EndsWith(".usf", StringComparison.OrdinalIgnoreCase)
                || fileName.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) >= 0)
            {
                context.Response.StatusCode = 400;
                return;
            }

            string filePath = SolutionPath + "Modules" + Path.DirectorySeparatorChar + fileName;
            if (!File.Exists(filePath))
            {
                context.Response.StatusCode = 404;
                return;
            }

            context.Response.AppendHeader("Content-Disposition", "attachment; filename=" + fileName);
            // The whole file is read into memory before it is written.
            var buffer = File.ReadAllBytes(filePath);
            context.Response.BinaryWrite(buffer);
        }

        #endregion
    }
}

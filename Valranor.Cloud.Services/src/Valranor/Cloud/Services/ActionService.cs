/*
 * Exposes the action endpoint and controls the background workers that run alongside it. Perform
 * answers each call through ActionRequestHandler and sends a browser's cross-origin preflight back
 * as an empty 204 reply. InitializeServicePath fills two shared static paths, the HTML template
 * file and the log folder. It must run before any Start method, because each worker is initialized
 * with those paths. Each worker runs on its own background thread, and the matching Stop method
 * asks it to halt.
 */
using Valranor.Cloud.Toolkit.Transport;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Threading;

namespace Valranor.Cloud.Services
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(Namespace = "http://valranor.com", InstanceContextMode = InstanceContextMode.PerCall)]
    public class ActionService : IActionService
    {
        static string HtmlFilePath;
        static string LogFolderPath;
        private string remoteAddress;

        /// <summary>
        /// Gets a value indicating whether email service is running
        /// </summary>
        /// <value>
        /// <c>true</c> if email service is running; otherwise, <c>false</c>.
        /// </value>
        public static bool IsEmailReceiverRunning => XmlFeedPoller.IsPolling;

        /// <summary>
        /// Gets a value indicating whether solution update service is running
        /// </summary>
        /// <value>
        ///   <c>true</c> if solution update service is running; otherwise, <c>false</c>.
        /// </value>
        public static bool IsSolutionUpdateRunning => SolutionUpdater.IsRunning;

        /// <summary>
        /// Gets a value indicating whether async action service is running
        /// </summary>
        /// <value>
        /// <c>true</c> if async action service is running; otherwise, <c>false</c>.
        /// </value>
        public static bool IsAsyncActionRunning => FileDropProcessor.IsRunning;

        /// <summary>
        /// Set by the caller for each instance, since a new instance serves every call. It is
        /// passed on only for calls that arrive without a web operation context.
        /// </summary>
        public string RemoteAddress
        {
            get
            {
                return remoteAddress;
            }
            set
            {
                remoteAddress = value;
            }
        }

        public ActionResponse Perform(ActionRequest request)
        {
            // Null when the call does not come through the web programming model, so the address
            // is taken from RemoteAddress instead of the HTTP request.
            WebOperationContext context = WebOperationContext.Current;
            if (context == null)
            {
                return ActionRequestHandler.HandleRequest(request, RemoteAddress);
            }
            else
            {
                // When this returns true, the request is only a CORS preflight, so the reply is an
                // empty 204 and no action is performed.
                if (ActionRequestHandler.ApplyCorsHeaders(context.IncomingRequest.Method, context.IncomingRequest.Headers, context.OutgoingResponse.Headers))
                {
                    context.OutgoingResponse.StatusCode = HttpStatusCode.NoContent;
                    return null;
                }
                else
                {
                    return ActionRequestHandler.HandleRequest(request, null);
                }
            }
        }

        public static void InitializeServicePath(string appDataPath)
        {
            string slash;
            slash = Path.DirectorySeparatorChar.ToString();
            // Adds a trailing separator so later joins stay correct, e.g. "C:\data" becomes
            // "C:\data\". An empty string throws here, because index -1 is out of range.
            if (appDataPath[appDataPath.Length - 1] != Path.DirectorySeparatorChar)
            {
                appDataPath += slash;
            }
            HtmlFilePath = appDataPath + $"Default{slash}Templates{slash}HtmlFile.html";
            try
            {
                // Used only as an existence check: a missing file throws FileNotFoundException,
                // which derives from IOException.
                File.GetAttributes(HtmlFilePath);
            }
            catch (IOException)
            {
                // Tries to rebuild the template. If it still does not exist, the original
                // exception is rethrown and LogFolderPath stays unset.
                DecompressHtmlFile();
                if (!File.Exists(HtmlFilePath))
                {
                    throw;
                }
            }
            LogFolderPath = appDataPath + $"Logs{slash}";

            if (!Directory.Exists(LogFolderPath))
            {
                Directory.CreateDirectory(LogFolderPath);
            }
        }

        private static void DecompressHtmlFile()
        {
            string filePathWithArguments = AppDomain.CurrentDomain.BaseDirectory + $"Bin{Path.DirectorySeparatorChar}" + "Valranor.Cloud.Services.exe";
            // If the executable is absent, nothing runs, and InitializeServicePath then rethrows.
            if (File.Exists(filePathWithArguments))
            {
                var process = Process.Start(filePathWithArguments, "/InstallHtmlFile");
                try
                {
                    if (process != null)
                    {
                        // Blocks until the helper exits, so the File.Exists check in the caller
                        // sees the file it wrote.
                        process.WaitForExit();
                    }
                }
                finally
                {
                    if (process != null)
                    {
                        ((IDisposable)process).Dispose();
                    }
                }
            }
        }

        public static void StartEmailReceiver()
        {
            XmlFeedPoller.Initialize(HtmlFilePath, LogFolderPath);
            ThreadStart threadStart = new ThreadStart(XmlFeedPoller.Run);
            // A background thread does not keep the process alive at shutdown.
            Thread thread = new Thread(threadStart)
            {
                IsBackground = true
            };
            thread.Start();
        }

        public static void StopEmailReceiver()
        {
            XmlFeedPoller.Stop();
        }

        public static void StartSolutionUpdater()
        {
            SolutionUpdater.Initialize(HtmlFilePath, LogFolderPath);
            ThreadStart threadStart = new ThreadStart(SolutionUpdater.StartUpdating);
            Thread thread = new Thread(threadStart)
            {
                IsBackground = true
            };
            thread.Start();
        }

        public static void StopSolutionUpdater()
        {
            SolutionUpdater.StopUpdatin();
        }

        public static bool StartAsyncActionPerformer(string backgroundServiceMachine)
        {
            // The worker thread is started only when Start reports success. The return value tells
            // the caller whether it is running.
            if (FileDropProcessor.Start(HtmlFilePath, LogFolderPath, backgroundServiceMachine))
            {
                ThreadStart threadStart = new ThreadStart(FileDropProcessor.Resume);
                Thread thread = new Thread(threadStart)
                {
                    IsBackground = true
                };
                thread.Start();
                return true;
            }
            return false;
        }

        public static void StopAsyncActionPerformer()
        {
            FileDropProcessor.Pause();
        }
    }
}

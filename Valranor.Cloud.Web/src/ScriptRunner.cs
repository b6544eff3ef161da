/*
 * Runs an external recompiler for a web request and writes its stdout to the response, as plain
 * text for "-version" and as JSON otherwise. For "_publish" it instead pipes that output into a
 * publisher process whose stdout streams straight into the response. HandleRequest builds quoted
 * command lines from the request and its cookies and calls Process. Process collects stderr lines,
 * exceptions and timeout notes into the shared output buffer, which HandleRequest reads after each
 * call to decide whether to report failure. Since the buffer belongs to the instance and is
 * cleared on each Process call, concurrent requests on one instance would mix their errors.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

class ScriptRunner
{
    /// <summary>
    /// Holds the stderr lines, exception text and timeout note from the last Process call; any
    /// non-empty content is treated as failure by HandleRequest.
    /// </summary>
    readonly StringBuilder output = new StringBuilder();
    
    /// <summary>
    /// Directory prefix for recompiler.exe, read from the process_command setting and kept ending
    /// in a separator, or empty when the setting is absent so the bare file name is used.
    /// </summary>
    private static readonly string commandTemplate;

    static ScriptRunner()
    {
        commandTemplate = ConfigurationManager.AppSettings["process_command"];
        if (commandTemplate == null)
        {
            commandTemplate = "";
            return;
        }

        // Appends a separator unless the value already ends with one, so "C:\tools" becomes
        // "C:\tools\" on Windows; an empty setting gives -1 on both sides and stays empty.
        if (commandTemplate.LastIndexOf(Path.DirectorySeparatorChar) < commandTemplate.Length - 1)
        {
            commandTemplate = commandTemplate + Path.DirectorySeparatorChar;
        }
    }

    public void HandleRequest(string swiftCommand, string entity, Valranor.Cloud.AppBase.AppContext context)
    {
        // recompiler.dll and publisher.exe are looked up in the bin folder under the app base
        // directory, which is also the working directory for both processes.
        string appPath = AppDomain.CurrentDomain.BaseDirectory + "bin" + Path.DirectorySeparatorChar;
        if (!File.Exists(appPath + "recompiler.dll"))
        {
            context.Response.ContentType = "text/plain";
            context.Response.Write("Invalid template command_path");
            return;
        }

        entity = EscapeArgument(entity);
        // Each part is quoted by EscapeArgument; a null command becomes an empty quoted argument.
        string arguments = "recompiler.dll " + EscapeArgument(swiftCommand ?? "") + ' ' + entity + " remote" + (swiftCommand == "-version" ? "localhost" : "");
        var cookies = context.Request.Cookies;
        int count = cookies.Count;
        // Each non-null cookie is passed as one quoted name=value argument.
        for (int i = 0; i < count; i++)
        {
            var cookie = cookies[i];
            if (cookie is null)
            {
                continue;
            }
            arguments += ' ' + EscapeArgument(cookie.Name + "=" + cookie.Value);
        }

        string result = Process(commandTemplate + "recompiler.exe", appPath, arguments);

        // Any stderr text, exception or timeout from the run counts as failure, even when stdout
        // produced a result.
        if (output.Length > 0)
        {
            context.Response.ContentType = "text/plain";
            context.Response.Write("Can't execute command: " + output);
            return;
        }

        if (swiftCommand != "_publish")
        {
            context.Response.ContentType = swiftCommand == "-version"
                ? "text/plain"
                : "application/json";
            context.Response.Write(result);
            return;
        }

        string publishPath = appPath + "publisher.exe";
        if (!File.Exists(publishPath))
        {
            context.Response.ContentType = "text/plain";
            context.Response.Write("Invalid publish command_path");
            return;
        }

        context.Response.ContentType = "text/plain";
        context.Response.AppendHeader("Transfer-Encoding", "chunked");

        // Publisher arguments pass each cookie as a -name flag followed by its quoted value, then
        // -stdin; the recompiler result is fed on standard input while the publisher's stdout is
        // copied into the response stream.
        arguments = "publish";
        for (int i = 0; i < count; i++)
        {
            var cookie = cookies[i];
            if (cookie is null)
            {
                continue;
            }
            arguments += " -" + EscapeArgument(cookie.Name ?? "") + ' ' + EscapeArgument(cookie.Value);
        }
        Process(publishPath, appPath, arguments + " -stdin", result, context.Response.OutputStream);

        // Publisher stderr that starts with "warning" is not reported; anything else is written
        // after the already streamed content.
        if (output.Length > 0 && !output.ToString().StartsWith("warning", StringComparison.Ordinal))
        {
            context.Response.ContentType = "text/plain";
            context.Response.Write("Can't execute command: " + output);
        }
    }

    /// <summary>
    /// Without input, returns all of stdout as a string. With input, writes it to stdin on a
    /// background task while copying stdout into the given stream, and returns null. Writing
    /// concurrently keeps the child from blocking on a full stdout pipe while stdin is still being
    /// written.
    /// </summary>
    private string Process(string filePath, string appPath, string arguments, string input = null, Stream output = null)
    {
        this.output.Clear();
        bool fRedirect = input != null;
        var startInfo = new ProcessStartInfo
        {
            UseShellExecute = false,
            RedirectStandardInput = fRedirect,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
            FileName = filePath,
            WorkingDirectory = appPath,
            Arguments = arguments
        };

        string result = null;
        try
        {
            using (var compiler = new Process())
            {
                compiler.StartInfo = startInfo;
                compiler.ErrorDataReceived += new DataReceivedEventHandler(process_error);

                compiler.Start();
                compiler.BeginErrorReadLine();
                if (fRedirect)
                {
                    var writer = compiler.StandardInput;
                    writer.AutoFlush = true;
                    var writeTask = System.Threading.Tasks.Task.Run(() =>
                    {
                        writer.Write(input);
                        // Disposing the writer closes stdin, so the child sees end of input.
                        writer.Dispose();
                    });

                    Stream baseStream = compiler.StandardOutput.BaseStream;
                    Copy(baseStream, output);
                    // Any exception from the stdin write surfaces here and is recorded by the
                    // catch below.
                    writeTask.Wait();

                    compiler.StandardOutput.Close();
                }
                else
                {
                    result = compiler.StandardOutput.ReadToEnd();
                }

                // Waits at most 10 seconds after stdout is drained; a process still running is
                // killed and reported as hanging.
                compiler.WaitForExit(10000);
                if (!compiler.HasExited)
                {
                    compiler.Kill();
                    this.output.Append("a process is hanging.");
                }
            }
        }
        catch (Exception ex)
        {
            this.output.Append(ex);
        }

        return result;
    }

    /// <summary>
    /// Called once per stderr line; the final call carries null Data, which StringBuilder.Append
    /// adds nothing for.
    /// </summary>
    private void process_error(object sender, DataReceivedEventArgs evt)
    {
        output.Append(evt.Data);
    }

    /// <summary>
    /// Quotes one argument for Windows command-line parsing. Backslashes before a quote are doubled
    /// and the quote is escaped; trailing backslashes are doubled so they don't escape the closing
    /// quote. For example, a"b becomes "a\"b" and C:\dir\ becomes "C:\dir\\". s must not be null,
    /// because Regex.Replace throws on null.
    /// </summary>
    private static string EscapeArgument(string s)
    {
        s = Regex.Replace(s, @"(\\*)""", @"$1$1\""");
        return '"' + Regex.Replace(s, @"(\\+)$", "$1$1") + '"';
    }

    /// <summary>
    /// Copies in 32 KB chunks until Read returns 0 at end of stream.
    /// </summary>
    private static void Copy(Stream source, Stream target)
    {
        var buffer = new byte[32 * 1024];
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            target.Write(buffer, 0, read);
    }
}

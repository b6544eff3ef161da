using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text;
using Valranor.Cloud.Toolkit.Data;

/// <summary>
/// Runs one configured actor: Perform routes a record by the source prefix, and Execute runs a
/// command-line actor and appends its output or error text to dated log files.
/// </summary>
internal class ActorRunner : IRecordProcessor
{
    private static readonly string ActorsPath;

    private static readonly string UrlRunnerPath;

    private static readonly string UrlRunnerArguments;

    private static readonly string FileRunnerPath;

    private static readonly string FileRunnerArguments;

    private static TemplateHelper.ValueFormatter identityFormatter;

    private readonly string _kind;
    private readonly string _source;
    private readonly string _input;
    private readonly string _template;
    private readonly bool _parallelWithOutput;
    private readonly ActorInvocation _perform;
    private readonly string _logFolder;
    private readonly int _timeout;
    private readonly StringBuilder builder = new StringBuilder();

    /// <summary>
    /// Picks the runner executables and argument templates once per AppDomain from the
    /// ProcessRunner app setting, falling back to ScriptRunner when the setting is missing or
    /// unrecognised.
    /// </summary>
    static ActorRunner()
    {
        ActorsPath = AppDomain.CurrentDomain.BaseDirectory + //
                     "ActorsRelativePath" + Path.DirectorySeparatorChar;

        var runner = ConfigurationManager.AppSettings["ProcessRunner"];
        if ("ProcessRunner".Equals(runner, StringComparison.OrdinalIgnoreCase))
        {
            UrlRunnerPath = "ProcessRunner";
            UrlRunnerArguments = "Valranor.Cloud.ProcessRunner.exe";
            FileRunnerPath = ActorsPath + "ProcessRunner.ps1";
            FileRunnerArguments = "";
            return;
        }

        if ("CommandRunner".Equals(runner, StringComparison.OrdinalIgnoreCase))
        {
            UrlRunnerPath = "CommandRunner";
            // The {0} placeholder is filled with the quoted working folder only when the runner
            // name matches in Url or File; otherwise it stays literal.
            UrlRunnerArguments = "Valranor.Cloud.CommandRunner.exe " + CommandLine.QuoteArgument(ActorsPath + "CommandRunner") + " {0} ";
            FileRunnerPath = "CommandRunner";
            FileRunnerArguments = "/CommandRunner " + CommandLine.QuoteArgument(ActorsPath + "CommandRunner") + " {0} " +
                                  CommandLine.QuoteArgument(ActorsPath + "CommandRunner/CommandRunner") + " ";
            return;
        }

        UrlRunnerPath = "ScriptRunner";
        UrlRunnerArguments = "/js " + CommandLine.QuoteArgument(ActorsPath + "ScriptRunner") + " {0} ";
        FileRunnerPath = ActorsPath + "Bin/javascript/Valranor.Cloud.ScriptRunner.exe";
        FileRunnerArguments = "";
    }

    public ActorRunner(RecordData xml)
    {
        _kind = xml.Kind;
        _source = xml.Owner;
        // An empty label defaults to JSON; upper-casing lets the switch statements compare against
        // upper-case names only.
        _input = string.IsNullOrEmpty(xml.Label) ? "JSON" : xml.Label.ToUpperInvariant();
        _template = xml.Summary;
        _parallelWithOutput = xml.Enabled;
    }

    /// <summary>
    /// Expects at least four space-separated arguments: source, input, log folder, kind, then the
    /// template parts; fewer than four makes the array sizes or indexes throw.
    /// </summary>
    public ActorRunner(string xml)
    {
        var items = CommandLine.SplitArguments(xml);
        _source = items[0];
        _input = items[1];
        _logFolder = items[2];
        _kind = items[3];

        var file = new string[items.Length - 4];
        for (var i = 0; i < file.Length; i++)
        {
            // Each remaining argument is re-quoted and joined with no separator, so the template
            // keeps its original argument boundaries.
            file[i] = CommandLine.QuoteArgument(items[i + 4]);
        }

        _template = string.Join("", file);

        if (_source.StartsWith("CSharp\\", StringComparison.OrdinalIgnoreCase))
        {
            _perform = TemplateHelper.SendHttpRequest;
            _timeout = 120;
            return;
        }

        _perform = RunProcess;
        _timeout = 600;
    }

    /// <summary>
    /// Source prefixes are matched without regard to case and in this order; an unmatched prefix
    /// throws.
    /// </summary>
    public object Perform(Record data)
    {
        if (_source.StartsWith("File\\", StringComparison.OrdinalIgnoreCase))
        {
            return File(data);
        }

        if (_source.StartsWith("Url\\", StringComparison.OrdinalIgnoreCase))
        {
            return Url(data);
        }

        if (_source.StartsWith("S3\\", StringComparison.OrdinalIgnoreCase) //
            || _source.StartsWith("AmazonS3\\", StringComparison.OrdinalIgnoreCase))
        {
            return Request(data);
        }

        throw new ArgumentException("Invalid Source configuration");
    }

    public void Execute()
    {
        if (_perform == null)
        {
            return;
        }

        // The builder collects the exception text, and the shared Log call then writes both the
        // error and any output.
        string output = null;
        builder.Clear();
        try
        {
            output = _perform(_source, _template, _input, _timeout);
        }
        catch (Exception ex)
        {
            builder.Append(ex.ToString());
        }

        Log(output);
    }

    private object Request(Record data)
    {
        var content = GetContent(data);
        var path = TemplateHelper.RenderTemplate(_source, data, new TemplateHelper.ValueFormatter(Uri.EscapeDataString));

        string contentType;
        switch (_input)
        {
            case "JSON":
                contentType = "application/json";
                break;
            case "TEXT":
                contentType = "text/plain";
                break;
            case "XML":
                contentType = "application/xml";
                break;
            default:
                contentType = "application/octet-stream";
                break;
        }

        // When parallel output is enabled, the request is written to the command file and an empty
        // string is returned instead of a response.
        if (!_parallelWithOutput)
        {
            return TemplateHelper.SendHttpRequest(path, content, contentType, 30);
        }

        return QueueCommand(path, contentType, _kind, content);
    }

    private object File(Record data)
    {
        var content = GetContent(data);
        string fileName;
        // 20 is the character position where the slash search starts, past the File prefix.
        var folderPath = ResolvePath(20, out fileName);

        var secure = "CommandRunner".Equals(FileRunnerPath, StringComparison.Ordinal)
            ? string.Format(FileRunnerArguments, CommandLine.QuoteArgument(folderPath))
            : FileRunnerArguments;
        secure = secure + CommandLine.QuoteArgument(folderPath + fileName) + " " + CommandLine.QuoteArgument(content);

        if (!_parallelWithOutput)
        {
            return RunProcess(FileRunnerPath, secure, folderPath, 30);
        }

        return QueueCommand(FileRunnerPath, folderPath, _kind, secure);
    }

    private object Url(Record data)
    {
        var content = GetContent(data);
        string fileName;
        // 18 is where the slash search starts for Url sources.
        var folderPath = ResolvePath(18, out fileName);

        var secure = "ScriptRunner".Equals(UrlRunnerPath, StringComparison.Ordinal)
            ? string.Format(UrlRunnerArguments, CommandLine.QuoteArgument(folderPath))
            : UrlRunnerArguments;
        secure = secure + CommandLine.QuoteArgument(folderPath + fileName) + " " + CommandLine.QuoteArgument(content);

        if (!_parallelWithOutput)
        {
            return RunProcess(UrlRunnerPath, secure, folderPath, 30);
        }

        return QueueCommand(UrlRunnerPath, folderPath, _kind, secure);
    }

    /// <summary>
    /// Standard error is gathered line by line into the builder while standard output is read in
    /// full; any error text makes the call throw, unless the text starts with S3Blocked.
    /// </summary>
    private string RunProcess(string fileName, string arguments, string workingDirectory, int timeout)
    {
        builder.Clear();

        var startInfo = new ProcessStartInfo
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,

            FileName = fileName,
            Arguments = arguments,
            WorkingDirectory = workingDirectory
        };

        string output;
        try
        {
            using (var process = new Process //
            {
                StartInfo = startInfo //
            })
            {
                process.ErrorDataReceived += Log;
                process.Start();
                process.BeginErrorReadLine();
                // ReadToEnd returns only when the process closes its output, so the timeout below
                // applies only after that.
                output = process.StandardOutput.ReadToEnd();

                // The timeout is in seconds; for example, 30 waits up to 30000 ms.
                process.WaitForExit(1000*timeout);
                if (!process.HasExited)
                {
                    process.Kill();
                    builder.Append("Timeout Failure -- Terminated");
                }
            }
        }
        catch (Exception ex)
        {
            throw new ArgumentException(ex.ToString());
        }

        if (builder.Length > 0)
        {
            var message = builder.ToString();
            // For S3Blocked messages, only the text after the first 146 characters is raised; a
            // message of 146 characters or fewer is ignored and the output is returned.
            if (message.StartsWith("S3Blocked"))
            {
                if (message.Length > 146)
                {
                    throw new ArgumentException(message.Substring(146));
                }
            }
            else
            {
                throw new ArgumentException(message);
            }
        }

        return output;
    }

    private void Log(object sender, DataReceivedEventArgs args)
    {
        builder.Append(args.Data);
    }

    /// <summary>
    /// Splits the source from the index: the text up to the first slash is the file part, the text
    /// between the first and second slash is the path, and the rest is the file name. A missing
    /// slash throws the under-run message that the validator recognises.
    /// </summary>
    private string ResolvePath(int index, out string fileName)
    {
        var slash = _source.IndexOf('/', index);
        var slash2 = _source.IndexOf('/', slash + 1);
        if (slash < 1 || slash2 < 1)
        {
            throw new ArgumentException("ResolvePath under-run");
        }

        fileName = _source.Substring(slash2 + 1);
        var file = _source.Substring(index, slash - index);
        var path = _source.Substring(slash + 1, slash2 - slash - 1);

        return Path.GetFullPath(FileFieldBinder.BuildFullPath(file, path));
    }

    private string GetContent(Record data)
    {
        if (string.IsNullOrEmpty(_template))
        {
            return TemplateHelper.SerializeRecord(data, _input);
        }

        // The RecordDate template yields empty content.
        if (string.Equals(_template, "RecordDate", StringComparison.Ordinal))
        {
            return string.Empty;
        }

        switch (_input)
        {
            case "JSON":
                return TemplateHelper.RenderTemplate(_template, data, new TemplateHelper.ValueFormatter(TemplateHelper.SerializeToJson));
            case "TEXT":
                return TemplateHelper.RenderTemplate(_template, data, new TemplateHelper.ValueFormatter(TemplateHelper.ReplaceSpecialCharacters));
            case "URL":
                return TemplateHelper.RenderTemplate(_template, data, new TemplateHelper.ValueFormatter(Uri.EscapeDataString));
            default:
                // The formatter is created lazily once and shared across instances.
                if (identityFormatter == null)
                {
                    identityFormatter = new TemplateHelper.ValueFormatter(AsSafeFolderName);
                }

                return TemplateHelper.RenderTemplate(_template, data, identityFormatter);
        }
    }

    /// <summary>
    /// Overwrites the command file with a single line each time, so only the latest queued command
    /// is kept.
    /// </summary>
    private static object QueueCommand(string name, string ticks, string input, string arguments)
    {
        var name2 = FileFieldBinder.BuildFullPath("", "Logs");
        var file = string.Join(" ",
            new[] {CommandLine.QuoteArgument(name), CommandLine.QuoteArgument(ticks), CommandLine.QuoteArgument(name2), input, arguments});
        System.IO.File.WriteAllText(FileFieldBinder.ReadSystemInfo(), file, Encoding.UTF8);
        return string.Empty;
    }

    private void Log(string result)
    {
        if (!Directory.Exists(_logFolder))
        {
            Directory.CreateDirectory(_logFolder);
        }

        // Log files are named by UTC day and kind; errors go to .json and output goes to .log,
        // both appended.
        var fileName = _logFolder + DateTime.UtcNow.ToString("yyyyMMdd") + _kind;
        if (builder.Length > 0)
        {
            using (var sw1 = new StreamWriter(fileName + ".json", true))
            {
                sw1.WriteLine(builder.ToString());
            }
        }

        if (!string.IsNullOrEmpty(result))
        {
            using (var sw2 = new StreamWriter(fileName + ".log", true))
            {
                sw2.WriteLine(result);
            }
        }
    }

    private static string AsSafeFolderName(string name)
    {
        return name;
    }

    private delegate string ActorInvocation(string actorPath, string arguments, string folderPathOrContentType, int timeoutSeconds);
}

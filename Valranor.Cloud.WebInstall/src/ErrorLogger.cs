/*
 * Writes exception details to one log file that only grows, and shortens exception messages for
 * display. The static constructor works out the log path once, from an app setting plus fixed
 * folder and file names, and creates the folder if it is absent. FormatErrorWithData logs an
 * enlarged copy of an exception through LogError, then returns FormatErrorMessage's text for the
 * original exception. The caller gets the short text while the full data goes to the file. Writes
 * are serialized by a lock on one shared object.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Configuration;
using System.Threading;

static class ErrorLogger
{
    /// <summary>
    /// Shared by every LogError call, so only one thread in this process appends to the log file at
    /// a time.
    /// </summary>
    static readonly object LockObject;

    static readonly string LogFilePath;

    /// <summary>
    /// Runs once, before the class is first used. An exception here, such as no right to create the
    /// folder, surfaces as a TypeInitializationException on every later call to this class.
    /// </summary>
    static ErrorLogger()
    {
        LockObject = CreateLockObject();

        var separator = Path.DirectorySeparatorChar;
        var folderSeparator = separator.ToString();

        // Set defaultRootFolder...
        var defaultRootFolder = ConfigurationManager.AppSettings[Module.av<string>(1268648870u)];

        // Attach seperator...
        if (!string.IsNullOrEmpty(defaultRootFolder) && defaultRootFolder[defaultRootFolder.Length - 1] != Path.DirectorySeparatorChar)
        {
            // A setting that does not end in the directory separator gets one, so the folder name
            // below becomes a child of it. A missing or empty setting adds nothing, and null plus
            // the folder name gives a relative path that resolves against the process's current
            // directory.
            defaultRootFolder += folderSeparator;
        }

        // Set applicationRootFolder...
        var applicationRootFolder = defaultRootFolder + Module.aq<string>(3414873074u) + folderSeparator;

        // Exist...
        if (!Directory.Exists(applicationRootFolder))
        {
            // Create...
            Directory.CreateDirectory(applicationRootFolder);
        }

        // The path stays fixed for the life of the process. The folder exists at this point
        // because it was created above if it was absent.
        LogFilePath = applicationRootFolder + Module.aq<string>(1860319598u);
    }

    /// <param name="ex"></param>
    public static string FormatErrorWithData(Exception ex, Dictionary<string, string> values)
    {
        // The text starts with the message and a header. Then comes one key, separator, value and
        // terminator group per dictionary entry, in enumeration order, and last the full exception
        // text with its stack trace. A null dictionary throws in the foreach.
        var builder = new StringBuilder(ex.Message);
        builder.Append(Module.aq<string>(1768146315u));
        foreach (var v in values)
        {
            builder.Append(v.Key);
            builder.Append(Module.at<string>(419359366u));
            builder.Append(v.Value);
            builder.Append(Module.au<string>(2787778034u));
        }
        builder.Append(ex);

        // The logged exception wraps the original as its InnerException, so the log entry shows
        // the enlarged text followed by the original exception chain.
        LogError(new Exception(BuilderToString(builder), ex));

        // The caller receives only the shortened message of the original exception, not the data
        // text built above.
        return FormatErrorMessage(ex);
    }

    /// <param name="ex"></param>
    /// <returns></returns>
    public static string FormatErrorMessage(Exception ex)
    {
        // Messages shorter than 61 characters are returned unchanged. Any longer message has at
        // least 61 characters, which keeps the 56-character Substring below in range.
        if (GetLength(ex.Message) < 61)
        {
            return ex.Message;
        }

        // Five fixed substitutions are applied across the whole message before anything is
        // inserted.
        var result = new StringBuilder(ex.Message)
            .Replace(Module.ar<string>(772217610u), Module.av<string>(387708772u))
            .Replace(Module.au<string>(2064931040u), Module.aq<string>(3691392923u))
            .Replace(Module.ar<string>(257662888u), Module.au<string>(619237052u))
            .Replace(Module.au<string>(860186050u), Module.ar<string>(4038075462u))
            .Replace(Module.at<string>(1068348640u), Module.ar<string>(831727450u));
        // Trace for an 80-character message: its first 56 original characters go to the front, so
        // index 56 is exactly where the substituted full message begins. The next insert puts
        // fixed text between that prefix and the substituted message, and the append closes the
        // result.
        result.Insert(0, SubstringRange(ex.Message, 0, 56));
        result.Insert(56, Module.ar<string>(3523520740u));
        result.Append(Module.av<string>(1761138174u));

        return BuilderToString(result);
    }

    /// <param name="ex"></param>
    public static void LogError(Exception ex)
    {
        // The lock is held across open, write and dispose, so each entry's lines stay together
        // when several threads log at once.
        lock (LockObject) // A thread safe statement.
        {
            // Summary log file stream...
            using (var file = CreateStreamWriter(LogFilePath, true))
            {
                // Each entry is a formatted local timestamp, a separator, the message line, the
                // full exception text and a closing line. The writer opens in append mode,
                // creating the file if it is absent, and the using block flushes and closes it.
                file.Write(DateTime.Now.ToString(Module.au<string>(3514073847u)));
                file.Write(Module.av<string>(3987251442u));
                file.WriteLine(ex.Message);
                file.WriteLine(ex.ToString());
                file.WriteLine(Module.au<string>(3854440010u));
            }
        }
    }

    /// <returns></returns>
    static object CreateLockObject()
    {
        return new object();
    }

    /// <param name="ex"></param>
    /// <returns></returns>
    static string GetMessage(Exception ex)
    {
        return ex.Message;
    }

    /// <param name="value"></param>
    /// <returns></returns>
    static StringBuilder CreateBuilder(string value)
    {
        return new StringBuilder(value);
    }

    /// <param name="builder"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    static StringBuilder AppendText(StringBuilder builder, string value)
    {
        return builder.Append(value);
    }

    /// <param name="builder"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    static StringBuilder AppendObject(StringBuilder builder, object value)
    {
        return builder.Append(value);
    }

    /// <param name="message"></param>
    /// <returns></returns>
    static int GetLength(string message)
    {
        return message.Length;
    }

    /// <param name="builder"></param>
    /// <param name="value1"></param>
    /// <param name="value2"></param>
    /// <returns></returns>
    static StringBuilder ReplaceText(StringBuilder builder, string value1, string value2)
    {
        return builder.Replace(value1, value2);
    }

    /// <param name="value"></param>
    /// <param name="startIndex"></param>
    /// <param name="length"></param>
    /// <returns></returns>
    static string SubstringRange(string value, int startIndex, int length)
    {
        return value.Substring(startIndex, length);
    }

    /// <param name="builder"></param>
    /// <param name="index"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    static StringBuilder InsertText(StringBuilder builder, int index, string value)
    {
        return builder.Insert(index, value);
    }

    /// <param name="value"></param>
    /// <returns></returns>
    static string BuilderToString(object value)
    {
        return value.ToString();
    }

    /// <param name="value"></param>
    static void EnterMonitor(object value, ref bool lockTaken)
    {
        Monitor.Enter(value, ref lockTaken);
    }

    /// <returns></returns>
    static StreamWriter CreateStreamWriter(string folderPath, bool append)
    {
        return new StreamWriter(folderPath, append);
    }
}

/*
 * Imports rows into the data layer from uploaded CSV bytes and ZIP archives, writing each row
 * through create and update action records that ActionDirector supplies. A single CSV is read row
 * by row, with "name(reference)" headers resolved through caches held in an ImportContext, and
 * each row is sent down the path chosen by ImportMode. A failed row becomes a "Line n" field in
 * the returned Record, unless it is the first row, which aborts the import. For an archive, the
 * log CSV and every batch and per-type CSV are read and checked for ownership before anything is
 * written; then the log record and each group are applied, and the records created so far are
 * deleted if any group fails. The entries handled there are removed from the shared files
 * dictionary, so later passes see only leftovers. A separate path extracts entries to a folder and
 * rewrites file-name references inside selected entries; FieldMap is filled once, from a config
 * file, by the static constructor.
 */
using Valranor.Cloud.Core;
using Valranor.Cloud.IO.Csv;
using Valranor.Cloud.IO.Zip;
using Valranor.Cloud.Toolkit.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Imports records from uploaded CSV files and ZIP archives
/// </summary>
internal static class RecordImporter
{
    private const string separator = "\"'";
    private const string dataSeparator = "\"'?#";

    /// <summary>
    /// Parsed case-insensitively from the caller's string in ImportCsvRecord; Auto and
    /// CreateOrUpdateByField take the same path in DirectRecord.
    /// </summary>
    private enum ImportMode
    {
        Auto,
        CreateNew,
        UpdateExisting,
        CreateByField,
        UpdateByField,
        CreateOrUpdateByField,
    }

    /// <summary>
    /// Per-file state shared by the row builders. KnownColumns is loaded when the context is
    /// constructed, ColumnCount and ColumnNames must be set from the CSV header before any row is
    /// built, and ColumnLookup and the two caches start null until ResolveReference first needs
    /// them.
    /// </summary>
    private class ImportContext
    {
        public string EntityName;
        public int ColumnCount;
        public IList<string> ColumnNames;
        public ICollection<string> KnownColumns;
        /// <summary>
        /// Loaded once per context by ResolveReference; maps a CSV column name to the column used
        /// by ResolveColumnValue.
        /// </summary>
        public IDictionary<string, string> ColumnLookup;
        /// <summary>
        /// Keys are "column&gt;value", e.g. "Status&gt;Open"; null results are cached too, so a
        /// value is looked up at most once per file.
        /// </summary>
        public IDictionary<string, string> ResolvedColumnCache;
        public IDictionary<string, string> ResolvedNameCache;

        public ImportContext(string entityName)
        {
            this.EntityName = entityName;
            // GetEntityColumnNames returns upper-cased names, which is why callers upper-case
            // before calling IsKnownColumn.
            this.KnownColumns = GetEntityColumnNames(this.EntityName);
        }

        public bool IsKnownColumn(string columnName)
        {
            // Ordinal comparison against upper-cased names: "Name" matches only when passed as
            // "NAME".
            return this.KnownColumns.Contains(columnName, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Entity types looked for in an archive; each is also the dictionary key of that type's CSV
    /// entry once ImportZipArchive has stripped its extension. CollectUpdateRecords and
    /// CollectCreateRecords walk this list.
    /// </summary>
    private static readonly string[] CsvTypes =
    {
        "accounts", "addresses", "batches", "calls", "cases",
        "chars", "campaigns", "contacts", "docs", "events",
        "faxes", "opps", "orders", "plans", "sales",
        "services", "tasks", "texts", "vpacks", "wallets",
        "customers", "rcs", "resellers", "tickets"
    };

    /// <summary>
    /// Filled only by the static constructor; maps an entity type to the columns
    /// CollectUpdateRecords strips from that type's update rows.
    /// </summary>
    private static readonly IDictionary<string, string[]> FieldMap
        = new Dictionary<string, string[]>();

    /// <summary>
    /// Returns the shared FieldMap only when the current request context has no "innerMapping"
    /// item; otherwise a fresh empty dictionary, so edits made through it are not kept.
    /// </summary>
    public static IDictionary<string, string[]> ColumnRules
    {
        get
        {
            if (!RequestContext.Current.Contains("innerMapping"))
            {
                return FieldMap;
            }

            return new Dictionary<string, string[]>();
        }
    }

    /// <summary>
    /// Runs once, before the class is first used. If the config file cannot be opened or a line
    /// repeats a key, the type initializer fails, and every later use of RecordImporter throws.
    /// </summary>
    static RecordImporter()
    {
        var dir = DomainKeyManager.GetRootDirectory();
        var sep = Path.DirectorySeparatorChar;
        var configFile = dir + "<config-folder>" + sep + "RCSConfig.txt";
        using (var sr = new System.IO.StreamReader(configFile))
        {
            var line = sr.ReadLine();
            while (line != null)
            {
                // Blank lines are skipped; every other line is expected in the form
                // "key:value1,value2".
                if (line != string.Empty)
                {
                    // All spaces are removed first, so "orders: a, b" becomes key "orders" with
                    // values ["a", "b"].
                    line = line.Replace(" ", "");
                    var index = line.IndexOf(':');
                    // Needs a non-empty key and a non-empty value part; lines such as "orders:" or
                    // ":a" are ignored.
                    if (index > 0 && index < line.Length - 1)
                    {
                        // Dictionary.Add throws on a repeated key, which fails the static
                        // constructor.
                        FieldMap.Add(line.Substring(0, index), line.Substring(index + 1).Split(','));
                    }
                }
                line = sr.ReadLine();
            }
        }
    }

    public static Record ImportCsvRecord(string entityName, string importMode, string keyField, byte[] data)
    {
        // An unknown mode throws ArgumentException here, before any row is read.
        var preference = (ImportMode)Enum.Parse(typeof(ImportMode), importMode, true);

        var vars = new ImportContext(entityName);
        var fields = new List<Field>();

        // Both action records are fetched once and reused for every row.
        var createAction = ActionDirector.GetActionRecord("action");
        var updateAction = ActionDirector.GetActionRecord("record");

        var line = 2;
        var readStream = new MemoryStream(data);
        var reader = new CsvReader(new System.IO.StreamReader(readStream), true);
        var isFirst = true;

        try
        {
            // The column count and header names must be in the context before GetRecordFromLine
            // indexes into them.
            vars.ColumnCount = reader.FieldCount;
            vars.ColumnNames = reader.GetFieldHeaders();

            while (reader.ReadNextRecord())
            {
                try
                {
                    // Builds the row, resolving referenced columns, then dispatches it by mode;
                    // any exception from either step is handled below.
                    var record = GetRecordFromLine(vars, reader);
                    DirectRecord(record, preference, keyField, createAction, updateAction);
                }
                catch (Exception ex)
                {
                    // A failure on the first row is rethrown, so nothing is returned and the
                    // caller sees the original exception; later failures are only collected.
                    if (isFirst)
                    {
                        throw;
                    }

                    // When the message contains " in folder ", only the text after the next
                    // quote-apostrophe marker, up to a closing "\"'necessary" or to the end, is
                    // kept. If no marker follows, IndexOf gives -1, index becomes 0, and the
                    // message is kept from its start.
                    var index = ex.Message.LastIndexOf(" in folder ", StringComparison.OrdinalIgnoreCase);
                    string msg;

                    if (index < 0)
                    {
                        msg = ex.Message;
                    }
                    else
                    {
                        index = ex.Message.IndexOf("\"'", index + 11, StringComparison.OrdinalIgnoreCase) + 1;
                        var index2 = ex.Message.IndexOf("\"'necessary", index, StringComparison.Ordinal);

                        if (index2 >= 0)
                        {
                            msg = ex.Message.Substring(index, index2 - index);
                        }
                        else
                        {
                            msg = ex.Message.Substring(index);
                        }
                    }

                    fields.Add(new Field { Key = "Line " + line, Value = msg });
                }
                // Advances whether the row succeeded or failed, so line numbers stay aligned with
                // the file.
                line++;
                isFirst = false;
            }
        }
        finally
        {
            if (reader != null)
            {
                reader.Dispose();
            }
            if (readStream != null)
            {
                readStream.Dispose();
            }
        }
        // The returned Record holds only error fields; an empty Fields array means every row was
        // processed.
        return new Record { EntityName = entityName, Fields = fields.ToArray() };
    }

    /// <summary>
    /// Loads every archive entry into a name-to-stream dictionary, runs the structured import (log,
    /// batches, typed files, attachments), optionally runs the log action per header, and then
    /// imports each leftover entry as a plain CSV. Only leftover files with errors appear in the
    /// result, one Record per file.
    /// </summary>
    public static Record[] ImportZipArchive(byte[] data, bool overrideMapping)
    {
        var outputList = new List<Record>();
        var stream = new MemoryStream(data);

        try
        {
            var zipReader = new ZipStreamReader(stream);
            try
            {
                var files = new Dictionary<string, System.IO.Stream>();

                while (zipReader.ReadNextFile())
                {
                    // A name containing a dot loses its last four characters, so "orders.csv"
                    // becomes "orders"; names without a dot are kept whole. Two entries that
                    // reduce to the same name make Add throw.
                    var name = zipReader.CurrentName.IndexOf('.') >= 0 ? zipReader.CurrentName.Substring(0, zipReader.CurrentName.Length - 4) : zipReader.CurrentName;
                    // The streams are kept and read only after every entry has been listed.
                    files.Add(name, zipReader.CurrentStream);
                }

                var createAction = ActionDirector.GetActionRecord("action");
                var updateAction = ActionDirector.GetActionRecord("record");
                // Stays empty unless overrideMapping is set and a "log" entry exists, so
                // CreateActForLog normally does nothing.
                var log = new string[0];

                System.IO.Stream logStream = null;
                if (overrideMapping)
                {
                    if (files.TryGetValue("log", out logStream))
                    {
                        // GetLogHeaders rewinds the stream afterwards, so the structured import
                        // can still read the same entry from its start.
                        if (logStream != null)
                            log = GetLogHeaders(logStream);
                    }
                }

                // Removes the log, group and attachment entries it handled from files, leaving
                // only unhandled entries for the loop below.
                ImportArchiveRecords(files, createAction, updateAction);
                if (log.Length > 0)
                    CreateActForLog(updateAction, log);

                foreach (var item in files)
                {
                    var fileName = item.Key;
                    // Any remaining entry whose name ends in "log" is not imported as data.
                    if (fileName.EndsWith("log", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Each leftover entry is imported by id with create-or-update; a first-row
                    // failure yields a single ScanError field instead of per-line errors.
                    var result = GetResultFromFile(fileName, createAction, updateAction, item.Value);
                    if (result != null && result.Length > 0)
                        outputList.Add(new Record { EntityName = fileName, Fields = result });
                }
            }
            finally
            {
                if (zipReader != null)
                {
                    zipReader.Dispose();
                }
            }
        }
        finally
        {
            if (stream != null)
            {
                stream.Dispose();
            }
        }
        return outputList.ToArray();
    }

    /// <summary>
    /// Extracts every entry into targetDir, flattening folders into '^'-separated file names.
    /// Entries with the listed extensions are held in memory and written in a second pass, after
    /// their text has had references to other entries replaced by stored names. targetDir is joined
    /// by plain concatenation, so it must end with a directory separator. Failures in the second
    /// pass are returned as fields keyed by entry name; failures in the first pass throw.
    /// </summary>
    public static Field[] ExtractZipEntries(string logFileName, string targetDir, byte[] data)
    {
        System.Collections.Generic.List<Field> list = new System.Collections.Generic.List<Field>();
        MemoryStream stream = new MemoryStream(data);
        try
        {
            ZipStreamReader zreader = new ZipStreamReader(stream);
            try
            {
                Dictionary<string, string> fileInfo = new Dictionary<string, string>();
                Dictionary<string, System.IO.Stream> files = new Dictionary<string, System.IO.Stream>();
                //keep files with references in memory, write the others directly
                while (zreader.ReadNextFile())
                {
                    // Upper-cased copy used only for the extension test, which makes that test
                    // case-insensitive.
                    string fName = zreader.CurrentName.ToUpperInvariant();
                    bool hasOrder = fName.EndsWith("<LOG-EXTENSION>", StringComparison.Ordinal) || fName.EndsWith("<RAW-EXTENSION>", StringComparison.Ordinal) || fName.EndsWith("<NORM-EXTENSION>", StringComparison.Ordinal) || fName.EndsWith("<PART-EXTENSION>", StringComparison.Ordinal);
                    // Flattens the path, e.g. "a/b/c.txt" becomes "a^b^c.txt", so every entry
                    // lands directly in targetDir.
                    fName = zreader.CurrentName.Replace('/', '^');
                    // Throws before the write if the flattened name would resolve outside
                    // targetDir; the exception leaves the method, and entries already written stay
                    // on disk.
                    CheckEntryPath(targetDir, fName, zreader.CurrentName);
                    // Maps every entry name to its stored name; this is the table the second pass
                    // uses for replacements. A repeated entry name makes Add throw.
                    fileInfo.Add(zreader.CurrentName, fName);
                    if (hasOrder)
                    {
                        files.Add(zreader.CurrentName, zreader.CurrentStream);
                    }
                    else
                    {
                        // File.Create overwrites an existing file of the same name.
                        System.IO.Stream os = System.IO.File.Create(targetDir + fName);
                        try
                        {
                            zreader.CurrentStream.CopyTo(os);
                        }
                        finally
                        {
                            os.Dispose();
                        }
                    }
                }
                // Second pass: rewrite the held entries now that fileInfo knows every stored name.
                foreach (KeyValuePair<string, System.IO.Stream> fileEntry in files)
                {
                    int index = fileEntry.Key.LastIndexOf('/');
                    // Root-level entry: other entries are referred to by their full archive names,
                    // so fileInfo can be used unchanged.
                    if (index < 0)
                    {
                        try
                        {
                            string text;
                            using (System.IO.StreamReader reader = new System.IO.StreamReader(fileEntry.Value))
                            {
                                text = reader.ReadToEnd();
                            }
                            NormalizeLogFile(fileInfo, ref text);
                            System.IO.File.WriteAllText(targetDir + fileInfo[fileEntry.Key], text);
                            // Only the entry named logFileName (case-insensitive) also has its
                            // references stored through NormalizeDataFile.
                            if (fileEntry.Key.Equals(logFileName, StringComparison.OrdinalIgnoreCase))
                            {
                                // Takes the 36 characters after the separator that precedes the
                                // final one, i.e. the start of the last folder name in targetDir;
                                // the search starts at Length - 2 to skip the trailing separator.
                                // A shorter folder name makes Substring throw, which is reported
                                // below.
                                string fileName = targetDir.Substring(targetDir.LastIndexOf(System.IO.Path.DirectorySeparatorChar, targetDir.Length - 2) + 1, 36);
                                NormalizeDataFile(fileName, logFileName, fileInfo.Values, ref text);
                            }
                            continue;
                        }
                        catch (Exception ex)
                        {
                            // Full exception text keyed by the entry name; the remaining entries
                            // are still processed.
                            list.Add(new Field
                            {
                                Key = fileEntry.Key,
                                Value = ex.ToString()
                            });
                            continue;
                        }
                    }
                    // This entry's folder including the trailing slash, e.g. "a/b/" for
                    // "a/b/log.txt".
                    string prefix = fileEntry.Key.Substring(0, index + 1);
                    // Maps each entry's name, relative to this entry's folder, to its stored name,
                    // so that relative references inside this file can be replaced.
                    Dictionary<string, string> dictionary = new Dictionary<string, string>();
                    foreach (KeyValuePair<string, string> file in fileInfo)
                    {
                        string folder = file.Key.Substring(0, file.Key.LastIndexOf('/') + 1);
                        // Get the common part of folder directory
                        int commonLength;
                        // Counts the leading characters the two folders share.
                        for (commonLength = 0; commonLength < prefix.Length && commonLength < folder.Length && prefix[commonLength] == folder[commonLength]; commonLength++) { }
                        // Backs off to the last '/' inside the shared part, so that only whole
                        // folder names count; e.g. prefix "a/bc/" against "a/bd/" shares 3
                        // characters ("a/b") and backs off to 2 ("a/").
                        if (commonLength > 0 && commonLength < prefix.Length)
                        {
                            commonLength = prefix.LastIndexOf('/', commonLength - 1) + 1;
                        }
                        // fill the new dictinoary
                        if (commonLength == 0)
                        {
                            dictionary.Add(JoinFolder(file.Key, prefix), file.Value);
                        }
                        else if (commonLength == prefix.Length)
                        {
                            // Same folder or below: the prefix is simply dropped, e.g. "a/b/x.txt"
                            // under "a/b/" becomes "x.txt".
                            dictionary.Add(file.Key.Substring(commonLength), file.Value);
                        }
                        else
                        {
                            // Partly shared: climb out of the unshared folders, e.g. prefix "a/b/"
                            // and key "a/c/x.txt" share "a/" and give "../c/x.txt".
                            dictionary.Add(JoinFolder(file.Key.Substring(commonLength), prefix.Substring(commonLength)), file.Value);
                        }
                    }
                    try
                    {
                        string text;
                        using (System.IO.StreamReader reader = new System.IO.StreamReader(fileEntry.Value))
                        {
                            text = reader.ReadToEnd();
                        }
                        NormalizeLogFile(dictionary, ref text);
                        System.IO.File.WriteAllText(targetDir + fileInfo[fileEntry.Key], text);
                    }
                    catch (Exception ex)
                    {
                        list.Add(new Field
                        {
                            Key = fileEntry.Key,
                            Value = ex.ToString()
                        });
                    }
                }
            }
            finally
            {
                if (zreader != null)
                {
                    zreader.Dispose();
                }
            }
        }
        finally
        {
            if (stream != null)
            {
                stream.Dispose();
            }
        }
        return list.ToArray();
    }

    private static void CheckEntryPath(string targetDir, string fileName, string entryName)
    {
        // "_" is a placeholder file name, so baseDir is targetDir itself once fully resolved.
        string baseDir = Path.GetDirectoryName(Path.GetFullPath(targetDir + "_"));
        // A name such as ".." or one with a platform separator resolves to another directory, so
        // the two differ and the entry is rejected; the comparison ignores case.
        string entryDir = Path.GetDirectoryName(Path.GetFullPath(targetDir + fileName));
        if (!string.Equals(baseDir, entryDir, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Invalid archive entry name: " + entryName);
        }
    }

    private static string JoinFolder(string fileName, string prefix)
    {
        // Adds one "../" for each '/' in prefix: "b/" gives "../x", and "a/b/" gives "../../x". A
        // prefix without '/' leaves fileName unchanged. The early return stops the search once the
        // slash found was the last character.
        for (int i = prefix.IndexOf('/'); i >= 0; i = prefix.IndexOf('/', i))
        {
            fileName = "../" + fileName;
            if (++i >= prefix.Length)
            {
                return fileName;
            }
        }
        return fileName;
    }

    /// <summary>
    /// Replaces each delimited reference to an archived file name by its stored name.
    /// </summary>
    private static void NormalizeLogFile(Dictionary<string, string> fileNames, ref string fileContent)
    {
        // Pairs are applied one after another, each on the text produced by the previous pairs,
        // and every match is searched case-insensitively.
        foreach (KeyValuePair<string, string> pair in fileNames)
        {
            int start = 0;
            StringBuilder sb = new StringBuilder(fileContent.Length);
            int keyLength = pair.Key.Length;
            // The StringBuilder collects the output while the loop walks the matches; start marks
            // the first character not yet copied.
            int index = fileContent.IndexOf(pair.Key, StringComparison.OrdinalIgnoreCase);
            while (index >= 0)
            {
                sb.Append(fileContent, start, index - start);
                int end = index + keyLength;
                // Replaced only when a delimiter character sits on both sides; a match at the very
                // start or end of the text has no neighbour there and is kept as it was.
                if (index > 0 && end < fileContent.Length && "<leading-delimiters>".IndexOf(fileContent[index - 1]) >= 0 && "<trailing-delimiters>".IndexOf(fileContent[end]) >= 0)
                {
                    sb.Append(pair.Value);
                }
                else
                {
                    // The key is written back in its own casing, not the text's casing, when the
                    // match is not delimited.
                    sb.Append(pair.Key);
                }
                start = end;
                index = fileContent.IndexOf(pair.Key, start, StringComparison.OrdinalIgnoreCase);
            }
            // start stays 0 when the key never occurs, and the text is then left untouched without
            // rebuilding it.
            if (start > 0)
            {
                sb.Append(fileContent, start, fileContent.Length - start);
                fileContent = sb.ToString();
            }
        }
    }

    /// <summary>
    /// Stores which archived files the log refers to.
    /// </summary>
    private static void NormalizeDataFile(string logId, string logFileName, IEnumerable<string> fileNames, ref string fileContent)
    {
        // Only the first occurrence of each name is tested; names that pass are joined as "|a|b",
        // each prefixed by '|'.
        string references = string.Empty;
        foreach (string name in fileNames)
        {
            int index = fileContent.IndexOf(name, StringComparison.OrdinalIgnoreCase);
            int end = index + name.Length;
            if (index > 0 && end < fileContent.Length && "<leading-delimiters>".IndexOf(fileContent[index - 1]) >= 0 && "<reference-end-delimiters>".IndexOf(fileContent[end]) >= 0)
            {
                references = references + '|' + name;
            }
        }
        // The command is built from the escaped logId, the log file name and, when any were found,
        // the reference list, and is executed once.
        StringBuilder sb = new StringBuilder("<log-reference-command>");
        sb.AppendFormat("<log-reference-values>", EscapeQueryValue(logId), logFileName);
        if (!string.IsNullOrEmpty(references))
        {
            sb.AppendFormat("<log-reference-list>", references);
        }
        sb.AppendFormat("<log-reference-condition>", EscapeQueryValue(logId));
        DataAccess.ExecuteCommand(sb);
    }

    /// <summary>
    /// Everything is read and validated before any write: the log, then batches, then per-type
    /// groups, checked as updates if the existing log is partial and as creates otherwise. The log
    /// record is then created or updated, and each group applied. If a group fails, every record
    /// created in this call, the new log included, is deleted and the exception rethrown; updates
    /// are not undone.
    /// </summary>
    private static void ImportArchiveRecords(Dictionary<string, System.IO.Stream> files, Record createAction, Record updateAction)
    {
        bool isNew;
        bool isPartial;
        string logId;
        Record logRecord = ReadLogRecord(files, out isNew, out isPartial, out logId);
        Record[] batches = ReadBatchRecords(files, logId, isPartial);
        Dictionary<string, Record[]> groups = new Dictionary<string, Record[]>();
        // Batches form their own group only when the batch file has rows.
        if (batches.Length > 0)
        {
            groups.Add("<batch-file>", batches);
        }
        if (isPartial)
        {
            CollectUpdateRecords(files, groups, logId);
        }
        else
        {
            CollectCreateRecords(files, groups, logId);
        }
        List<Record> created = new List<Record>();
        if (isNew)
        {
            // The flag is set only for the duration of the log record's creation.
            ThreadScope.Items["<suppression-key>"] = true;
            ActionDirector.Execute(createAction, logRecord, true);
            ThreadScope.Items.Remove("<suppression-key>");
            // The new log is tracked so the rollback below deletes it too.
            created.Add(logRecord);
        }
        else
        {
            ActionDirector.Execute(updateAction, logRecord, true);
        }
        // Removing handled entries keeps ImportZipArchive's leftover loop from importing them a
        // second time.
        files.Remove("<log-file>");
        try
        {
            foreach (KeyValuePair<string, Record[]> group in groups)
            {
                CreateOrUpdateAll(group.Value, createAction, updateAction, created);
                // Each group's entry is removed only after it was applied in full.
                files.Remove(group.Key);
            }
        }
        catch
        {
            DeleteRecords(created);
            throw;
        }
        // Attachments are read only for non-partial imports, and only for records of the two
        // groups below that were part of this archive.
        if (!isPartial)
        {
            Record[] records;
            if (groups.TryGetValue("<first-attachment-group>", out records))
            {
                // The imported records' ids decide which attachment folders are saved.
                ImportAttachments(files, records.Select(record => record.GetRecordId()).ToArray(), "<first-attachment-entity>");
            }
            if (groups.TryGetValue("<second-attachment-group>", out records))
            {
                ImportAttachments(files, records.Select(record => record.GetRecordId()).ToArray(), "orders");
            }
        }
    }

    /// <summary>
    /// The attachment entry is itself a ZIP archive whose entry folders are record ids, e.g.
    /// "123/photo.jpg" belongs to record "123". Only ids in recordIds are saved; folder entries
    /// with an empty file name are skipped. The entry is removed from files once it is read.
    /// </summary>
    private static void ImportAttachments(Dictionary<string, System.IO.Stream> files, string[] recordIds, string entityName)
    {
        if (!files.ContainsKey(entityName + "<attachment-suffix>"))
        {
            return;
        }
        System.IO.Stream stream = files[entityName + "<attachment-suffix>"];
        ZipStreamReader zipReader = new ZipStreamReader(stream);
        try
        {
            while (zipReader.ReadNextFile())
            {
                string recordId = Path.GetDirectoryName(zipReader.CurrentName);
                if (recordIds.Contains(recordId))
                {
                    string fileName = Path.GetFileName(zipReader.CurrentName);
                    if (fileName.Length > 0)
                    {
                        SaveAttachment(entityName, recordId, fileName, zipReader.CurrentStream);
                    }
                }
            }
        }
        finally
        {
            if (zipReader != null)
            {
                zipReader.Dispose();
            }
        }
        files.Remove(entityName + "<attachment-suffix>");
    }

    /// <summary>
    /// Each present type is read as update rows; those rows lose the columns FieldMap lists for the
    /// type. Any validation failure throws before anything is written.
    /// </summary>
    private static void CollectUpdateRecords(Dictionary<string, System.IO.Stream> files, Dictionary<string, Record[]> groups, string logId)
    {
        foreach (string type in CsvTypes)
        {
            // Types with no FieldMap entry keep all their columns.
            string[] removedColumns = FieldMap.ContainsKey(type) ? FieldMap[type] : new string[0];
            Record[] result = ReadUpdateRecords(files, logId, type, removedColumns);
            if (result.Length > 0)
            {
                groups.Add(type, result);
            }
        }
    }

    /// <summary>
    /// Same walk as CollectUpdateRecords, but with create rules and no column removal.
    /// </summary>
    private static void CollectCreateRecords(Dictionary<string, System.IO.Stream> files, Dictionary<string, Record[]> groups, string logId)
    {
        foreach (string type in CsvTypes)
        {
            Record[] result = ReadCreateRecords(files, logId, type);
            if (result.Length > 0)
            {
                groups.Add(type, result);
            }
        }
    }

    /// <summary>
    /// A batch file is allowed only for non-partial logs; each row must name logId (ordinal,
    /// case-sensitive) and a parent log that exists. A batch file with no rows returns empty even
    /// for a partial log.
    /// </summary>
    private static Record[] ReadBatchRecords(Dictionary<string, System.IO.Stream> files, string logId, bool isPartial)
    {
        if (!files.ContainsKey("<batch-file>"))
        {
            return new Record[0];
        }
        Record[] records = ReadRecords("<batch-file>", files["<batch-file>"]);
        if (records.Length > 0)
        {
            if (isPartial)
            {
                throw new ArgumentException("<batches-not-allowed-message>");
            }
            foreach (Record record in records)
            {
                string owner = record.GetFieldValue("<batch-log-field>") as string;
                if (owner == null || !owner.Equals(logId))
                {
                    throw new ArgumentException("<batch-log-mismatch-message>");
                }
                string parent = record.GetFieldValue("<batch-parent-field>") as string;
                if (FindLogRecord(parent) == null)
                {
                    throw new ArgumentException("<batch-parent-missing-message>");
                }
            }
        }
        return records;
    }

    /// <summary>
    /// The log CSV must hold exactly one row with an id. A log not yet in the database is new; an
    /// existing one is updated without its creation field, and its stored partial flag decides
    /// isPartial, which also strips two locked fields from the row.
    /// </summary>
    private static Record ReadLogRecord(Dictionary<string, System.IO.Stream> files, out bool isNew, out bool isPartial, out string logId)
    {
        if (!files.ContainsKey("<log-file>"))
        {
            throw new ArgumentException("<log-file-missing-message>");
        }
        Record[] records = ReadRecords("<log-entity>", files["<log-file>"]);
        if (records.Length == 0)
        {
            throw new ArgumentException("<log-empty-message>");
        }
        if (records.Length > 1)
        {
            throw new ArgumentException("<log-multiple-message>");
        }
        Record record = records[0];
        logId = record.GetRecordId();
        if (string.IsNullOrEmpty(logId))
        {
            throw new ArgumentException("<log-id-missing-message>");
        }
        Record existing = FindLogRecord(logId);
        isNew = true;
        isPartial = false;
        if (existing == null)
        {
            return record;
        }
        isNew = false;
        record.RemoveFields(new string[] { "<log-created-field>" });
        // Convert.ToBoolean gives false for a null value and throws on text that is not a boolean.
        isPartial = Convert.ToBoolean(existing.GetFieldValue("<log-partial-field>"));
        if (isPartial)
        {
            record.RemoveFields(new string[] { "<log-first-locked-field>", "<log-second-locked-field>" });
        }
        return record;
    }

    /// <summary>
    /// One delete command per record, by entity and id; the first failing command stops the loop.
    /// </summary>
    private static void DeleteRecords(IEnumerable<Record> records)
    {
        foreach (Record record in records)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<delete-command>", record.EntityName, record.GetRecordId());
            DataAccess.ExecuteCommand(sb);
        }
    }

    /// <summary>
    /// Every row must carry an id of a record that exists. The record's stored owner must equal
    /// logId, and the row's own owner, if given, must equal logId too (both case-insensitive). Only
    /// then are the mapped columns stripped.
    /// </summary>
    private static Record[] ReadUpdateRecords(Dictionary<string, System.IO.Stream> files, string logId, string entityName, string[] removedColumns)
    {
        if (!files.ContainsKey(entityName))
        {
            return new Record[0];
        }
        Record[] records = ReadRecords(entityName, files[entityName]);
        for (int i = 0; i < records.Length; i++)
        {
            string recordId = records[i].GetRecordId();
            if (string.IsNullOrEmpty(recordId))
            {
                throw new ArgumentException("<update-record-missing-message>");
            }
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<update-owner-query>", entityName, EscapeQueryValue(recordId));
            Record existing = DataAccess.QuerySingleRecord(sb, entityName);
            if (existing == null)
            {
                throw new ArgumentException("<update-record-missing-message>");
            }
            string owner = records[i].GetFieldValue("<update-owner-field>") as string;
            // The query's first field is read as the stored owner.
            string existingOwner = existing.Fields[0].Value as string;
            // && binds tighter than ||, so the last test fails only when the row names an owner
            // and it differs from logId.
            if (string.IsNullOrEmpty(existingOwner) || !existingOwner.Equals(logId, StringComparison.OrdinalIgnoreCase) || !string.IsNullOrEmpty(owner) && !owner.Equals(logId, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("<update-owner-mismatch-message>");
            }
            records[i].RemoveFields(removedColumns);
        }
        return records;
    }

    /// <summary>
    /// A row without an id, or whose id is not in the database, must name logId as owner. A row
    /// matching an existing record needs a stored owner of logId, and its own owner empty or logId.
    /// Unlike update rows, no columns are removed.
    /// </summary>
    private static Record[] ReadCreateRecords(Dictionary<string, System.IO.Stream> files, string logId, string entityName)
    {
        if (!files.ContainsKey(entityName))
        {
            return new Record[0];
        }
        Record[] records = ReadRecords(entityName, files[entityName]);
        foreach (Record record in records)
        {
            string owner = record.GetFieldValue("<create-owner-field>") as string;
            string recordId = record.GetRecordId();
            if (string.IsNullOrEmpty(recordId))
            {
                if (string.IsNullOrEmpty(owner) || !owner.Equals(logId, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("<create-owner-mismatch-message>");
                }
                continue;
            }
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<create-owner-query>", entityName, EscapeQueryValue(recordId));
            Record existing = DataAccess.QuerySingleRecord(sb, entityName);
            if (existing == null)
            {
                if (string.IsNullOrEmpty(owner) || !owner.Equals(logId, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("<create-owner-mismatch-message>");
                }
            }
            else
            {
                string existingOwner = existing.Fields[0].Value as string;
                if (string.IsNullOrEmpty(existingOwner) || !existingOwner.Equals(logId, StringComparison.OrdinalIgnoreCase) || !string.IsNullOrEmpty(owner) && !owner.Equals(logId, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("<create-owner-mismatch-message>");
                }
            }
        }
        return records;
    }

    private static Record FindLogRecord(string logId)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("<log-query>");
        sb.AppendFormat("<log-query-condition>", EscapeQueryValue(logId));
        // Returns null when no log matches; ReadLogRecord and ReadBatchRecords depend on that.
        return DataAccess.QuerySingleRecord(sb, "<log-query-entity>");
    }

    private static string EscapeQueryValue(string value)
    {
        // A null value passes through unchanged.
        return value == null ? null : value.Replace("<name-quote>", "<name-escaped-quote>");
    }

    /// <summary>
    /// Saves each entry as an attachment of the record named by its folder, e.g. "42/a.pdf" goes to
    /// record "42". Missing records and failing entries become fields rather than exceptions, so
    /// one bad entry does not stop the rest; the returned Record lists only problems.
    /// </summary>
    public static Record ImportZipRecord(string entityName, byte[] data)
    {
        List<Field> fields = new List<Field>();
        MemoryStream stream = new MemoryStream(data);
        try
        {
            ZipStreamReader zipReader = new ZipStreamReader(stream);
            try
            {
                while (zipReader.ReadNextFile())
                {
                    try
                    {
                        string recordId = Path.GetDirectoryName(zipReader.CurrentName);
                        StringBuilder sb = new StringBuilder();
                        sb.AppendFormat("<record-by-id-query>", entityName, EscapeQueryValue(recordId));
                        Record record = DataAccess.QuerySingleRecord(sb, entityName);
                        // A root-level entry has an empty folder name and is reported as missing,
                        // even if the query returned a record.
                        if (record != null && !string.IsNullOrEmpty(recordId))
                        {
                            string fileName = Path.GetFileName(zipReader.CurrentName);
                            SaveAttachment(entityName, recordId, fileName, zipReader.CurrentStream);
                        }
                        else
                        {
                            fields.Add(new Field { Key = "<missing-record-prefix>" + zipReader.CurrentName, Value = "<missing-record-message>" });
                        }
                    }
                    catch (Exception ex)
                    {
                        fields.Add(new Field { Key = "<failed-file-prefix>" + zipReader.CurrentName, Value = ex.ToString() });
                    }
                }
            }
            finally
            {
                if (zipReader != null)
                {
                    zipReader.Dispose();
                }
            }
        }
        finally
        {
            if (stream != null)
            {
                stream.Dispose();
            }
        }
        return new Record { EntityName = entityName, Fields = fields.ToArray() };
    }

    private static IDictionary<string, string> LoadColumnLookup(string entityName)
    {
        StringBuilder sb = new StringBuilder("<column-lookup-query>");
        sb.AppendFormat("<column-lookup-condition>", entityName);
        Record[] records = DataAccess.QueryRecords(sb, "<column-lookup-entity>");
        // The first field becomes the key and the second the value; a repeated or null key makes
        // ToDictionary throw.
        return records.ToDictionary(record => record.Fields[0].Value as string, record => record.Fields[1].Value as string);
    }

    private static string ResolveColumnValue(string column, string value)
    {
        StringBuilder sb = new StringBuilder("<column-value-query>");
        sb.AppendFormat("<column-value-condition>", column, value.Replace("<column-quote>", "<column-escaped-quote>"));
        return DataAccess.ExecuteScalar(sb) as string;
    }

    private static string ResolveNameValue(string reference, string value)
    {
        // The reference is split at its first dot into entity and field, e.g. "accounts.name".
        int index = reference.IndexOf('.');
        try
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("<id-by-field-query>", reference.Substring(0, index), reference.Substring(index + 1), value.Replace("<name-quote>", "<name-escaped-quote>"));
            return DataAccess.ExecuteScalar(sb) as string;
        }
        catch
        {
            return "<unresolved-reference-prefix>" + reference;
        }
    }

    public static ICollection<string> GetEntityColumnNames(string entityName)
    {
        // The cache key is upper-cased, so "Orders" and "orders" share one entry; cached names
        // persist across imports until the cache item is removed.
        string cacheKey = "<column-cache-prefix>" + entityName.ToUpperInvariant();
        object cached;
        if (NamedCache.Current.TryGetItem(cacheKey, out cached))
        {
            return cached as ICollection<string>;
        }
        StringBuilder sb = new StringBuilder("<entity-columns-query>");
        sb.AppendFormat("<entity-columns-condition>", entityName);
        Record[] records = DataAccess.QueryRecords(sb, "<entity-columns-entity>");
        // Names are upper-cased so IsKnownColumn can compare ordinally.
        ICollection<string> columnNames = records.Select(record => ((string)record.Fields[0].Value).ToUpperInvariant()).ToList();
        NamedCache.Current[cacheKey] = columnNames;
        return columnNames;
    }

    private static Record GetPlainRecordFromLine(ImportContext vars, CsvReader reader)
    {
        var fields = new List<Field>();
        for (int i = 0; i < vars.ColumnCount; i++)
        {
            string name = vars.ColumnNames[i];
            string value = reader[i];
            // Empty values are kept only for columns the entity has; empty values of unknown
            // columns are dropped.
            if (!string.IsNullOrEmpty(value) || vars.IsKnownColumn(name.ToUpperInvariant()))
            {
                fields.Add(new Field { Key = name, Value = value });
            }
        }
        return new Record { EntityName = vars.EntityName, Fields = fields.ToArray() };
    }

    /// <summary>
    /// Builds a record from the current csv line, resolving columns written as "name(reference)"
    /// </summary>
    private static Record GetRecordFromLine(ImportContext vars, CsvReader reader)
    {
        // A header such as "Owner (accounts.name)" gives name "Owner" and reference
        // "accounts.name"; the substring assumes ')' is the header's last character. Referenced
        // columns are always added, even with an empty value.
        var fields = new List<Field>();
        for (int i = 0; i < vars.ColumnCount; i++)
        {
            string name = vars.ColumnNames[i];
            string value = reader[i];
            int index = name.IndexOf('(');
            if (index > 0)
            {
                string reference = name.Substring(index + 1, name.Length - index - 2).Trim();
                name = name.Substring(0, index).Trim();
                fields.Add(new Field { Key = name, Value = ResolveReference(vars, name, reference, value) });
            }
            else if (!string.IsNullOrEmpty(value) || vars.IsKnownColumn(name.ToUpperInvariant()))
            {
                fields.Add(new Field { Key = name, Value = value });
            }
        }
        return new Record { EntityName = vars.EntityName, Fields = fields.ToArray() };
    }

    private static string ResolveReference(ImportContext vars, string columnName, string reference, string value)
    {
        string result;
        if ("<column-reference>".Equals(reference, StringComparison.OrdinalIgnoreCase))
        {
            // Column references are cached per column and value, so a repeated value costs one
            // query.
            string columnKey = columnName + '>' + value;
            // The first use loads ColumnLookup and creates the cache; a missing entry for
            // columnName makes the indexer throw.
            if (vars.ResolvedColumnCache == null)
            {
                vars.ColumnLookup = LoadColumnLookup(vars.EntityName);
                vars.ResolvedColumnCache = new Dictionary<string, string>();
            }
            else if (vars.ResolvedColumnCache.TryGetValue(columnKey, out result))
            {
                return result;
            }
            result = ResolveColumnValue(vars.ColumnLookup[columnName], value);
            vars.ResolvedColumnCache.Add(columnKey, result);
            return result;
        }
        // Name references are cached per reference and value, e.g. "accounts.name>Acme".
        string nameKey = reference + '>' + value;
        if (vars.ResolvedNameCache == null)
        {
            vars.ResolvedNameCache = new Dictionary<string, string>();
        }
        else if (vars.ResolvedNameCache.TryGetValue(nameKey, out result))
        {
            return result;
        }
        result = ResolveNameValue(reference, value);
        vars.ResolvedNameCache.Add(nameKey, result);
        return result;
    }

    private static void DirectRecord(Record record, ImportMode preference, string keyField, Record createAction, Record updateAction)
    {
        switch (preference)
        {
            // Both modes decide per row by id (or by keyField when one is given) between create
            // and update.
            case ImportMode.Auto:
            case ImportMode.CreateOrUpdateByField:
                CreateOrUpdate(record, keyField, createAction, updateAction);
                return;
            case ImportMode.CreateNew:
                ActionDirector.Execute(createAction, record, true);
                return;
            case ImportMode.UpdateExisting:
                ActionDirector.Execute(updateAction, record, true);
                return;
            case ImportMode.CreateByField:
                CreateByField(record, keyField, createAction);
                return;
            case ImportMode.UpdateByField:
                UpdateByField(record, keyField, updateAction);
                return;
        }
    }

    /// <summary>
    /// Returns true only when the row was created, which is how CreateOrUpdateAll tracks rows for
    /// rollback. Without keyField the row's id decides: none or unknown means create, known means
    /// update. With keyField every matching record is updated in turn, reusing this record with
    /// each match's id.
    /// </summary>
    private static bool CreateOrUpdate(Record record, string keyField, Record createAction, Record updateAction)
    {
        StringBuilder sb;
        if (string.IsNullOrEmpty(keyField))
        {
            string recordId = record.GetRecordId();
            if (string.IsNullOrEmpty(recordId))
            {
                ActionDirector.Execute(createAction, record, true);
                return true;
            }
            sb = new StringBuilder();
            sb.AppendFormat("<record-by-id-query>", record.EntityName, recordId);
            Record existing = DataAccess.QuerySingleRecord(sb, record.EntityName);
            if (existing == null)
            {
                ActionDirector.Execute(createAction, record, true);
                return true;
            }
            ActionDirector.Execute(updateAction, record, true);
            return false;
        }
        string keyValue = record.GetFieldValue(keyField) as string;
        sb = new StringBuilder();
        sb.AppendFormat("<records-by-field-query>", record.EntityName, keyField, EscapeQueryValue(keyValue));
        Record[] matches = DataAccess.QueryRecords(sb, record.EntityName);
        if (matches == null || matches.Length == 0)
        {
            ActionDirector.Execute(createAction, record, true);
            return true;
        }
        foreach (Record match in matches)
        {
            // The record object is changed in place, so after the loop it carries the last match's
            // id.
            record.SetRecordId(match.Fields[0].Value as string);
            ActionDirector.Execute(updateAction, record, true);
        }
        return false;
    }

    /// <summary>
    /// Creates only when no record has the same key value; otherwise the row is silently skipped.
    /// </summary>
    private static void CreateByField(Record record, string keyField, Record createAction)
    {
        string keyValue = record.GetFieldValue(keyField) as string;
        StringBuilder sb = new StringBuilder();
        sb.AppendFormat("<create-by-field-query>", record.EntityName, keyField, EscapeQueryValue(keyValue));
        Record[] matches = DataAccess.QueryRecords(sb, record.EntityName);
        if (matches.Length == 0)
        {
            ActionDirector.Execute(createAction, record, true);
        }
    }

    /// <summary>
    /// Updates every match; with no match the row is silently skipped.
    /// </summary>
    private static void UpdateByField(Record record, string keyField, Record updateAction)
    {
        string keyValue = record.GetFieldValue(keyField) as string;
        StringBuilder sb = new StringBuilder();
        sb.AppendFormat("<id-by-field-query>", record.EntityName, keyField, EscapeQueryValue(keyValue));
        Record[] matches = DataAccess.QueryRecords(sb, record.EntityName);
        foreach (Record match in matches)
        {
            record.SetRecordId(match.Fields[0].Value as string);
            ActionDirector.Execute(updateAction, record, true);
        }
    }

    private static Record[] ReadRecords(string entityName, System.IO.Stream stream)
    {
        List<Record> records = new List<Record>();
        // A null stream gives an empty array instead of an exception.
        if (stream != null)
        {
            ImportContext vars = new ImportContext(entityName);
            CsvReader reader = new CsvReader(new System.IO.StreamReader(stream), true);
            try
            {
                vars.ColumnCount = reader.FieldCount;
                vars.ColumnNames = reader.GetFieldHeaders();
                while (reader.ReadNextRecord())
                {
                    // Rows are built without reference resolution; empty values survive only for
                    // known columns.
                    records.Add(GetPlainRecordFromLine(vars, reader));
                }
            }
            finally
            {
                if (reader != null)
                {
                    reader.Dispose();
                }
            }
        }
        return records.ToArray();
    }

    private static void CreateOrUpdateAll(IEnumerable<Record> records, Record createAction, Record updateAction, List<Record> created)
    {
        foreach (Record record in records)
        {
            // A null keyField makes CreateOrUpdate decide by record id.
            if (CreateOrUpdate(record, null, createAction, updateAction))
            {
                created.Add(record);
            }
        }
    }

    /// <summary>
    /// Imports the rows of one csv file of the archive.
    /// An error on the first row stops the import.
    /// </summary>
    private static Field[] GetResultFromFile(string fileName, Record createAction, Record updateAction, System.IO.Stream fileStream)
    {
        // A null stream gives no errors.
        if (fileStream == null)
        {
            return new Field[0];
        }
        ImportContext vars = new ImportContext(fileName);
        List<Field> list = new List<Field>();
        CsvReader reader = new CsvReader(new System.IO.StreamReader(fileStream), true);
        try
        {
            vars.ColumnCount = reader.FieldCount;
            vars.ColumnNames = reader.GetFieldHeaders();
            // Counts from 1, unlike ImportCsvRecord's count from 2.
            int num = 1;
            bool isFirst = true;
            while (reader.ReadNextRecord())
            {
                try
                {
                    Record record = GetPlainRecordFromLine(vars, reader);
                    CreateOrUpdate(record, null, createAction, updateAction);
                }
                catch (Exception ex)
                {
                    if (!isFirst)
                    {
                        list.Add(new Field { Key = "Line " + num, Value = ex.ToString() });
                    }
                    else
                    {
                        // The first-row error replaces all output with one "ScanError" field and
                        // stops reading.
                        return new Field[] { new Field { Key = "ScanError", Value = ex.ToString() } };
                    }
                }
                num++;
                isFirst = false;
            }
        }
        finally
        {
            if (reader != null)
            {
                reader.Dispose();
            }
        }
        return list.ToArray();
    }

    private static void SaveAttachment(string entityName, string recordId, string fileName, System.IO.Stream stream)
    {
        // The buffer is sized from stream.Length, so the stream must report a length; the loop
        // handles short reads and stops early if the stream ends.
        byte[] content = new byte[stream.Length];
        int offset = 0;
        int read;
        while (offset < content.Length && (read = stream.Read(content, offset, content.Length - offset)) > 0)
        {
            offset += read;
        }
        // Three fields: the owner id under a key built from the entity name, the file name and the
        // raw bytes.
        Record record = new Record
        {
            EntityName = entityName,
            Fields = new Field[3]
            {
                new Field { Key = entityName + "<attachment-owner-suffix>", Value = recordId },
                new Field { Key = "<attachment-name-field>", Value = fileName },
                new Field { Key = "<attachment-content-field>", Value = content },
            }
        };
        Record action = ActionDirector.GetActionRecord("<attachment-action>");
        ActionDirector.Execute(action, record, false);
    }

    private static string[] GetLogHeaders(System.IO.Stream stream)
    {
        List<string> list = new List<string>();
        CsvReader reader = new CsvReader(new System.IO.StreamReader(stream), true);
        // Only the last column of each row is collected.
        int index = reader.FieldCount - 1;
        while (reader.ReadNextRecord())
        {
            list.Add(reader[index]);
        }
        //position to start
        stream.Position = 0;
        return list.ToArray();
    }

    /// <summary>
    /// Runs the action once for each header value
    /// </summary>
    private static void CreateActForLog(Record action, string[] headers)
    {
        // One record is reused for every call, and only the first field's value changes between
        // calls; the last field carries the domain's key from DomainKeyManager.
        Record record = new Record
        {
            EntityName = "action",
            Fields = new Field[3]
            {
                new Field { Key = "<header-value-field>" },
                new Field { Key = "<header-type-field>", Value = "<header-type-value>" },
                new Field { Key = "<header-key-field>", Value = DomainKeyManager.GetLicenseKey() },
            }
        };
        for (int i = 0; i < headers.Length; i++)
        {
            record.Fields[0].Value = headers[i];
            ActionDirector.Execute(action, record, true);
        }
    }
}

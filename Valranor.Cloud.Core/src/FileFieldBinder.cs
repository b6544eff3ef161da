using System;
using System.IO;
using Valranor.Cloud.Toolkit.Data;

/// <summary>
/// Binds files stored below the cache root to record fields.
/// </summary>
internal static class FileFieldBinder
{
    /// <summary>
    /// Sets the full path of an existing file on the record.
    /// </summary>
    /// <param name="record">Record holding the file name</param>
    /// <param name="directoryName">Directory below the entity folder</param>
    /// <returns>The record with the file path set</returns>
    /// <exception cref="ArgumentException">If the file name is missing or the file does not exist</exception>
    public static Record AttachExistingFile(Record record, string directoryName)
    {
        var fileName = record.GetFieldValue(Module.dp<string>(3849689512u)) as string;
        if (string.IsNullOrEmpty(fileName))
        {
            throw new ArgumentException(Module.dr<string>(1736016011u));
        }

        var directoryPath = BuildFullPath(record.EntityName, directoryName);
        var filePath = directoryPath + fileName;
        if (Path.IsPathRooted(fileName)
            || !Path.GetFullPath(filePath).StartsWith(Path.GetFullPath(directoryPath), StringComparison.Ordinal)
            || !File.Exists(filePath))
        {
            throw new ArgumentException(Module.dp<string>(2245376109u));
        }

        record.SetFieldValue(Module.ds<string>(3149489326u), filePath, true);
        return record;
    }

    /// <summary>
    /// Builds the directory path of an entity folder.
    /// </summary>
    /// <param name="entityName">Name of the entity</param>
    /// <param name="directoryName">Directory below the entity folder</param>
    /// <returns>Path ending with a directory separator</returns>
    public static string BuildFullPath(string entityName, string directoryName)
    {
        return NamedCache.Current.KeyPrefix
            + entityName
            + Path.DirectorySeparatorChar.ToString()
            + directoryName
            + Path.DirectorySeparatorChar.ToString();
    }

    /// <summary>
    /// Builds a path below the root that ends with a directory separator.
    /// </summary>
    /// <param name="name">Name below the root</param>
    /// <returns>Path ending with a directory separator</returns>
    public static string WithBasePathSeparator(string name)
    {
        return NamedCache.Current.KeyPrefix + name + Path.DirectorySeparatorChar.ToString();
    }

    /// <summary>
    /// Creates a unique temporary path.
    /// </summary>
    /// <returns>The temporary path</returns>
    public static string ReadSystemInfo()
    {
        return DomainKeyManager.CreateUniqueTempPath();
    }
}

namespace Valranor.Cloud.Core.Actions
{
    /// <summary>
    /// Fields of a file uploaded to a mail: its name and bytes as the upload actor reads them, and
    /// the id of the Mail record.
    /// </summary>
    internal static class FileKeys
    {
        public const string FILE_NAME = "FileName";
        public const string FILE_DATA = "FileData";
        public const string ENTRY_ID = "MailId";
    }
}

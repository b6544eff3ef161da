namespace Valranor.Cloud.Toolkit.Bundles.Attachment
{
    /// <summary>
    /// Field keys of the attachment actors.
    /// </summary>
    public static class AttachmentConstant
    {
        /// <summary>
        /// The full path of the record's file, which the actor's validation fills in.
        /// </summary>
        public const string FK = "FilePath";
        public const string FILE_BYTE = "FileData";
        public const string LAST_MODIFIED = "LastModified";
        public const string SEARCH_TERM = "SearchTerm";
        public const string SORTER = "Sorter";
        public const string CSV_TO_PDF_PAGE_SIZE = "PdfPageSize";
        public const string CSV_TO_PDF_ORIENTATION = "PdfOrientation";
        public const string CSV_TO_PDF_MARGIN = "PdfMargin";
    }
}

namespace Valranor.Cloud.Render
{
    /// <summary>
    /// Setting names and query keys of attachment and file routing.
    /// </summary>
    public static class FieldRenderer
    {
        /// <summary>
        /// The appSettings key naming the site that root files are served from.
        /// </summary>
        public const string FileRootElement = "FileRoot";

        /// <summary>
        /// The AttachmentMode value that exposes raw attachments.
        /// </summary>
        public const string StorageKey = "Storage";

        public const string AttachmentElement = "attachment";
        public const string AttachOptionButtons = "buttons";
        public const string ApiAttachment = "api";
        public const string AttachmentOption = "option";
        public const string TypeParameter = "&name=";
    }

    public static class RenderSection
    {
        /// <summary>
        /// The appSettings key listing, '|'-separated, the first segments served as they are.
        /// </summary>
        public const string DefaultRoot = "DefaultRoot";
    }
}

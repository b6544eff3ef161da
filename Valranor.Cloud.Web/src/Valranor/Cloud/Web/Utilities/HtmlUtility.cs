namespace Valranor.Cloud.Web.Utilities
{
    public static class HtmlUtility
    {
        public const string DivisionStart = PageMarkup.DivOpen;
        public const string DivisionEnd = PageMarkup.DivClose;
        public const string UnorderedListStart = PageMarkup.UnorderedListOpen;
        public const string UnorderedListEnd = PageMarkup.UnorderedListClose;
        public const string PageEnd = "\n";
    }

    /// <summary>
    /// Request items that the main module leaves for the site page.
    /// </summary>
    public static class RequestData
    {
        /// <summary>
        /// The domain the request was routed to.
        /// </summary>
        public const string FormRequestedName = "DomainName";
        public const string RedirectToName = "RedirectTo";
        public const string RedirectParameters = "?";
    }
}

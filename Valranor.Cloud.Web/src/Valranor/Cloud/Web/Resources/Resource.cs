namespace Valranor.Cloud.Web.Resources
{
    /// <summary>
    /// Markup and names of the site start page, and the script block that exposes resource
    /// strings to client code.
    /// </summary>
    public static class Resource
    {
        /// <summary>
        /// The query key holding the site, and the suffix that names the bare handler.
        /// </summary>
        public const string _Suffix = "site";
        public const string InvalidPage = "<html><head><meta name='viewport' content='width=device-width, user-scalable=no' /><title>{0}</title></head><body><div style='background-color:#003366; color:#ffffff; font-family:verdana; font-size:16px; font-weight:bold; padding:10px;'>{0}</div></body></html>";

        /// <summary>
        /// Default stylesheets and scripts of a site that sets none of its own.
        /// </summary>
        public const string DividerClass = "Attachment/Site.css";
        public const string _Style = "Attachment/Form.css";
        public const string PrcLgCl = "Attachment/Window.css";
        public const string SiteScript = "Attachment/Site.js";
        public const string WindowScript = "Attachment/Window.js";

        /// <summary>
        /// A site whose footer setting starts with the prefix is redirected: temporarily when it
        /// ends with the suffix, else permanently.
        /// </summary>
        public const string RedirectPrefix = "redirect";
        public const string RedirectTemporarySuffix = "temporary";

        public const string HeadScriptFormat = PageMarkup.ScriptTagFormat;
        public const string WindowStyleFormat = PageMarkup.StylesheetLinkFormat;
        public const string HeadSettingFormat = "<meta name='theme-color' content='{0}' />";
        public const string HeadSettingValue = "#003366";
        public const string BodyStart = PageMarkup.BodyOpenOnLoad;
        public const string TitleStart = "<span id='title'>";
        public const string TitleEnd = "</span>";
        public const string ChangeSiteSeparator = "<br/>";
        public const string SettingsSeparator = "<br/>";
        public const string BgImageBlock = PageMarkup.BgImageDiv;
        public const string WindowBlock = "<div id='window'></div>";
        public const string ScriptBlockStart = "<div id='scripts'>";
        public const string ScriptBlockEnd = "</div>";
        public const string ScriptIncludeFormat = PageMarkup.ScriptTagFormat;
        public const string InitScriptStart = PageMarkup.ScriptOpen;
        public const string ViewStyleScript = "\nValranor.viewStyle = '{0}';";
        public const string FormStyleScript = "\nValranor.formStyle = '{0}';";
        public const string InitScriptEnd = PageMarkup.ScriptClose;

        /// <summary>
        /// Resource names of the site page's labels.
        /// </summary>
        public const string SiteLabel1 = "TooltipMenu";
        public const string SiteLabel2 = "TooltipSettings";
        public const string SiteLabel3 = "TooltipCollapsePanel";
        public const string SiteLabel4 = "TooltipExpandPanel";

        public const string LabelScriptOpen = PageMarkup.ScriptOpen;
        public const string LabelScriptDeclare = "\nvar Valranor = Valranor || {};";
        public const string LabelScriptBegin = "\nValranor.labels = {";
        public const string LabelEntryFormat = "\n'{0}': '{1}',";
        public const string LabelScriptEnd = "\n};";
        public const string LabelScriptClose = PageMarkup.ScriptClose;

        /// <summary>
        /// A label goes into a single-quoted script string: backslashes first, then quotes and
        /// line breaks.
        /// </summary>
        public const string ReplaceOld1 = "\\";
        public const string ReplaceNew1 = "\\\\";
        public const string ReplaceOld2 = "'";
        public const string ReplaceNew2 = "\\'";
        public const string ReplaceOld3 = "\r";
        public const string ReplaceNew3 = "";
        public const string ReplaceOld4 = "\n";
        public const string ReplaceNew4 = "\\n";
    }
}

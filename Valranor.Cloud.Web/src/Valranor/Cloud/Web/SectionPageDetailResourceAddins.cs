namespace Valranor.Cloud.Web
{
    /// <summary>
    /// Markup of the attachment list (List.ashx) and the filter navigation (More.ashx), with the
    /// action that lists a record's files.
    /// </summary>
    public static class SectionPageDetailResourceAddins
    {
        public const string ActionListFiles = "RetrieveAttachmentList";

        public const string CssStart = "<!DOCTYPE html><html><head><meta charset='utf-8' />";
        public const string Css = CssStart;
        public const string CssContent = PageMarkup.StylesheetLinkFormat;
        public const string CssMoreContent = PageMarkup.StylesheetLinkFormat;
        public const string CssListFile = "Attachment/List.css";
        public const string CssMoreFile = "Attachment/More.css";
        public const string Html = "</head><body>";
        public const string ScriptOpen = "<script type='text/javascript'>var filesOrderBy = '{0}';</script>";
        public const string Script = PageMarkup.ScriptTagFormat;
        public const string ScriptListFile = "Attachment/List.js";
        public const string ScriptContent = "<script type='text/javascript'>Valranor.pageLoad();";
        public const string ScriptClose = "</script></body></html>";

        public const string HtmlFileContents = "<div id='fileContents'>";
        public const string HtmlFileContentsEnd = "</div>";
        public const string HtmlFileContentsSimpleStart = "<section id='toolbar'>";
        public const string HtmlFileContentsSimpleMiddle = "<span class='commands'>";
        public const string HtmlFileContentsSimpleEnd = "</span>";
        public const string FieldSimpleCommand = "Command";
        public const string HtmlFileContentsSimpleCommand = "<button id='btnCommand'><svg class='icon'><use href='Attachment/all-icons.svg#command'></use></svg></button>";
        public const string HtmlFileContentsAttachmentStart = "<span class='attachment'>";
        public const string HtmlFileContentsAttachmentEnd = "</span>";
        public const string HtmlFileContentsAttachmentButton = "<button id='btnAdd'><svg class='icon'><use href='Attachment/all-icons.svg#plus'></use></svg></button>";
        public const string HtmlFileContentsGridStart = "<nav id='grid'>";
        public const string HtmlFileContentsGridThumbStart = "<span class='thumb'>";
        public const string HtmlFileContentsGridThumbEnd = "</span>";
        public const string HtmlFileContentsGridFileUpdateStart = "<section class='update'>";
        public const string HtmlFileContentsGridFileUpdateThumbJpgStart = "<span class='thumb-jpg'></span>";
        public const string HtmlFileContentsGridFileUpdateAttachemntStart = "<span class='attachment'></span>";
        public const string GridSortExtension = "sort";
        public const string GridAttachmentExtension = "attachment";
        public const string HtmlSectionEnd = "</section>";
        public const string HtmlNavigationEnd = "</nav>";

        /// <summary>
        /// What the file filter shows, by the kind of files it lists.
        /// </summary>
        public const string NavigationImageType = "<span class='nav-type' data-type='image'></span>";
        public const string NavigationSheetType = "<span class='nav-type' data-type='sheet'></span>";
        public const string HtmlFileContentsGridFileUpdateThumbJpgType = "<span class='nav-type' data-type='pdf'></span>";
        public const string NavigationAnyType = "<span class='nav-type' data-type='any'></span>";

        public const string HtmlObject = "<div id='divData' data-entity='{0}' data-rid='{1}' data-filter='{2}'>";
        public const string HtmlErrorStart = "<span class='error'>";
        public const string HtmlSpanEnd = "</span>";
        public const string HtmlFileWrapperStart = "<div data-file='{0}' class='divFileItem'>";
        public const string HtmlFileWrapperEnd = "</div>";
        public const string HtmlFileThumb = "<img src='Attachment/Draw.png?ext={0}' alt='{0}' class='imgFileIcon'/>";
        public const string HtmlFileNameSectionStart = "<section class='{0}'>";
        public const string FileNameSectionClass = "fileName";
        public const string HtmlFileAnchorStart = "<a class='anchorFile' target='_blank' href='Attachment/{0}/{1}/{2}'>";
        public const string HtmlFileAnchorEnd = "</a>";
        public const string HtmlFileDescriptionSectionStart = "<section class='{0}'>";
        public const string FileDescriptionSectionClass = "fileDescription";
        public const string HtmlFileDescriptionStart = "<span>";
        public const string HtmlFileSizeStart = "<span data-format='size'>";
        public const string SizeUnit = " KB";
        public const string HtmlFileSizeEnd = "</span>";
        public const string HtmlFileSectionEnd = "</section>";
        public const string HtmlFrames = "<iframe name='workFrame' id='workFrame' src='about:blank' style='display:none'></iframe><iframe name='downFrame' id='downFrame' src='about:blank' style='display:none'></iframe></div>";

        public const string ErrorNoAttachment = "<div class='error'>This record has no attachments.</div>";
        public const string FilterFilterDefault = "all";
        public const string FiltersCaption = "Filters";
        public const string PromptFilterTategory = "#";
        public const string HtmlMainStart = "<div id='main' data-filter='{0}'>";
        public const string HtmlMainCaption = "<h1>{0}</h1>";
        public const string HtmlMainNavStart = "<div id='mainNav'>";
        public const string HtmlNavigationStart = "<div id='nav' data-entity='{0}' data-rid='{1}' data-filter='{2}'>";
        public const string HtmlMainFilterStart = "<ul>";
        public const string HtmlMainFilterLink = "<li><a data-work='{0}' href='{2}'>{1}</a></li>";
        public const string HtmlMainFilterEnd = "</ul></div>";
        public const string HtmlMainEnd = "</div></div></body></html>";
    }
}

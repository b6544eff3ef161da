/*
 * Holds fixed HTML fragments, format strings and key names for page handlers, plus one helper that
 * builds an inline script of localized labels. A page is built by writing the fragments to a
 * response in document order: doctype, the head opening with its title, meta tags and icons,
 * stylesheet and script links, a body opening, the content, then the closing tags. Format
 * constants take String.Format arguments. BuildResourceMarkup reads strings from the project's
 * resource manager; a name missing there makes GetString return null, and the chained Replace
 * calls then throw.
 */
using System;
using System.Text;
using System.Resources;
using Valranor.Cloud.Web.Properties;
using Valranor.Cloud.Web.Resources;

internal static class PageMarkup
{

    public const string DocTypeDeclaration = "<!DOCTYPE html>\n";
    /// <summary>
    /// {0} is the page title; Site HTML-encodes it before formatting. The head stays open after
    /// this fragment until one of the body-opening constants closes it.
    /// </summary>
    public const string HtmlTitleHeadFormat = "<html><head><title>{0}</title>";
    public const string HeadMetaAndIcons = "<meta http-equiv='content-type' content='text/html; charset=utf-8' /><meta name='viewport' content='initial-scale=1.0, width=device-width' /><link rel='apple-touch-icon' href='Attachment/icon-logo-square-128.png' sizes='180x180' /><link rel='icon' href='Attachment/icon-logo-circle-128.png' sizes='128x128' /><link rel='image_src' href='Attachment/icon-128.png' /><link rel='shortcut icon' href='Attachment/favicon.ico' /><meta name='format-detection' content='telephone=no' /><script src='Attachment/Theme.js' type='text/javascript'></script>";
    public const string StylesheetLinkFormat = "<link href='{0}' rel='stylesheet' type='text/css' />";
    public const string ScriptTagFormat = "<script src='{0}' type='text/javascript'></script>";
    /// <summary>
    /// Closes the head and opens the body with an onload call to the page script's load function;
    /// the titled variant below differs only by adding the hasTitle class.
    /// </summary>
    public const string BodyOpenOnLoad = "</head><body onload='Valranor.pageLoad();'>";
    public const string BodyOpenOnLoadTitled = "</head><body onload='Valranor.pageLoad();' class='hasTitle'>";
    public const string HtmlClose = "</body></html>";
    public const string DropDownSelectOpen = "<select id='ddSelector' onmousewheel='return false;'>";

    public const string Heading1Open = "<h1>";
    public const string TitleHeadingOpen = "<h1 class='title'>";
    public const string Heading1Close = "</h1>";

    public const string Entity = "entity";
    public const string Rid = "rid";
    public const string Tools = "tools";
    public const string Title = "title";
    public const string BgImage = "bgImage";
    public const string Access = "access";

    public const string RetrieveAccessInfo = "RetrieveAccessInfo";
    public const string ToolsOpenTag = "<div id='divTools'>";
    public const string ButtonsOpenTag = "<div id='divButtons'>";
    public const string SiteViewStyle = "SiteViewStyle";
    public const string SiteFormStyle = "SiteFormStyle";
    public const string SiteWinStyle = "SiteWinStyle";
    public const string SitePropStyle = "SitePropStyle";
    public const string SiteListStyle = "SiteListStyle";
    public const string SiteHistStyle = "SiteHistStyle";
    public const string SiteMoreStyle = "SiteMoreStyle";
    public const string SiteAuthStyle = "SiteAuthStyle";
    public const string DivOpen = "<div>";
    public const string DivClose = "</div>";
    public const string BgImageDiv = "<div id='bgImage'></div>";
    public const string SelectOpen = "<select>";
    public const string SelectClose = "</select>";
    public const string OptionFormat = "<option value='{0}'>{1}</option>";
    public const string SpanOpen = "<span>";
    public const string SpanClose = "</span>";
    public const string UnorderedListOpen = "<ul>";
    public const string UnorderedListClose = "</ul>";
    public const string ListItemOpen = "<li>";
    public const string ListItemClose = "</li>";
    public const string TableOpen = "<table>";
    public const string TableClose = "</table>";
    public const string TableRowOpen = "<tr>";
    public const string TableRowClose = "</tr>";
    public const string TableCellOpen = "<td>";
    public const string TableCellClose = "</td>";
    public const string HorizontalRule = "<hr />";

    public const string ScriptOpen = "\n<script type='text/javascript'>";
    /// <summary>
    /// Doubled braces are String.Format escapes, so formatting with a name yields an assignment of
    /// that name ending in a single opening brace; ScriptFunctionClose supplies the matching close.
    /// </summary>
    public const string ScriptFunctionFormat = "\nValranor.{0} = function() {{\n";
    public const string ScriptFunctionClose = "\n};\n";
    public const string ScriptClose = "\n</script>";

    public const string PermissionDeniedMarkup = "<div style='background-color:#663300; color:#ffffff; font-family:verdana; font-size:16px; font-weight:bold; padding:10px;'>Permission Denied</div>";

    /// <summary>
    /// Returns one script block with a label entry per name, in argument order. The open, declare
    /// and begin fragments always come first and the end and close fragments last, so with no names
    /// the result is an empty wrapper. Each value is fetched by name and passed through four
    /// replacements in sequence, each working on the previous one's output, before LabelEntryFormat
    /// pairs it with its name.
    /// </summary>
    public static string BuildResourceMarkup(params String[] s)
    {

        ResourceManager objRM = Resources.ResourceManager;
        StringBuilder objSB = new StringBuilder();
        objSB.Append(Resource.LabelScriptOpen);
        objSB.Append(Resource.LabelScriptDeclare);
        objSB.Append(Resource.LabelScriptBegin);

        foreach (string name in s)
            objSB.AppendFormat(Resource.LabelEntryFormat, name, objRM.GetString(name)
                .Replace(Resource.ReplaceOld1, Resource.ReplaceNew1)
                .Replace(Resource.ReplaceOld2, Resource.ReplaceNew2)
                .Replace(Resource.ReplaceOld3, Resource.ReplaceNew3)
                .Replace(Resource.ReplaceOld4, Resource.ReplaceNew4));

        objSB.Append(Resource.LabelScriptEnd);
        objSB.Append(Resource.LabelScriptClose);
        return objSB.ToString();
    }
}

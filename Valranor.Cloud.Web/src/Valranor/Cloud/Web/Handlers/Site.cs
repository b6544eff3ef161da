/*
 * Serves a site's start page: it reads a suffix from the query string, fetches a data sheet
 * describing the site, and then rejects the request, hands it to another renderer, redirects it,
 * or writes the whole HTML page itself. The sheet's schema has three rows: entity names, entity
 * labels, and a settings array read by fixed index; its data rows supply each entity's navigation
 * links. Several style settings are cached in session data before any page output is written. The
 * page is streamed as many separate writes, so its divs open in one write and close in a later
 * one, and the write order has to be kept.
 */
using System;
using System.Collections;
using System.Web;
using Valranor.Cloud.Web.Resources;
using Valranor.Cloud.Web.Properties;
using Valranor.Cloud.AppBase;
using ActionData = Valranor.Cloud.Web.ActionServiceReference.DataSheet;
using AppContext = Valranor.Cloud.AppBase.AppContext;
using Valranor.Cloud.Web.Utilities;

namespace Valranor.Cloud.Web.Handlers
{
    using Resources = Valranor.Cloud.Web.Properties.Resources;

    /// <summary>
    /// Keeps only constants and one static readonly array, so a single instance can serve several
    /// requests.
    /// </summary>
    public class Site : IHttpHandler
    {

        #region fields

        private const string _Suffix = "site";
        private const string _Theme = "Attachment/SiteTheme.css";
        private const string _Css = "Attachment/Site.css";
        private const string _Js = "Attachment/Site.js";
        private const string _WinCss = "Attachment/Window.css";
        private const string _WinJs = "Attachment/Window.js";
        private const string _DivPage = @"<div id='page'>";
        private const string _DivHeader = @"<div id='header'>";
        private const string _ButtonMenu = @"<button id='btnMenu' title='' class='top-button'><svg class='icon'><use href='Attachment/all-icons.svg#menu'></use></svg></button>";
        private const string _ButtonLogo = @"<button id='btnLogo' title='' class='top-button'><svg><use href='Attachment/logo.svg'></use></svg></button>";
        private const string _DivInfo = @"<div id='info'>";
        private const string _SpanUser = @"<span id='user'>{0}</span>";
        private const string _SpanDomain = @"<span id='domain' data-name='{0}'>{1}</span>";
        private const string _ButtonSettings = @"<button id='btnSettings' title='' class='top-button'><svg class='icon'><use href='Attachment/all-icons.svg#gear'></use></svg></button>";
        private const string _DivSettings = @"<div id='settings' style='display:none'>";
        private const string _InputFollow = @"<input type='button' id='btnChangeSite' title='{0}' value='{0}'/>";
        private const string _InputQuery = @"<input type='button' id='btnDomainSettings' title='{0}' value='{0}'/>";
        private const string _InputPersonal = @"<input type='button' id='btnPersonalSettings' title='{0}' value='{0}'/>";
        private const string _InputSignOut = @"<input type='button' id='btnSignOut' title='{0}' value='{0}'/>";
        private const string _DivNav = @"<div id='nav'>";
        private const string _DivFooter = @"<div id='footer'>";
        private const string _DivArea = @"<div id='area'>";
        private const string _NavSpan = @"<span onclick='Valranor.toggleSub(this);' data-expanded='{1}' tabindex='0' onkeypress='Valranor.navSpanKeyPress(event,this);'>{0}</span>";
        private const string _NavLink = @"<li><a href='{1}'>{0}</a></li>";
        private const string _InputReCache = @"<input type='checkbox' id='chkReCache' /><span>{0}</span><br/><br/><br/>";
        private const string _InvalidPageScode = @"<html><head><meta name='viewport' content='width=device-width, user-scalable=no' /><title>{0}</title></head><body><div style='background-color:#003366; color:#ffffff; font-family:verdana; font-size:16px; font-weight:bold; padding:10px;'>{0}</div></body></html>";

        /// <summary>
        /// Label names turned into an inline script by PageMarkup.BuildResourceMarkup when the head
        /// is written.
        /// </summary>
        private static readonly string[] _ResourceNames = new string[] { Resource.SiteLabel1, Resource.SiteLabel2, Resource.SiteLabel3, Resource.SiteLabel4 };

        #endregion

        #region properties

        public bool IsReusable { get { return true; } }

        #endregion

        #region methods

        /// <summary>
        /// The passed HttpContext is not used; all request, response, session and cache access goes
        /// through AppContext.Current.
        /// </summary>
        public void ProcessRequest(HttpContext context) { Process(AppContext.Current); }

        private static void Process(AppContext p_objAppContext)
        {
            string suffix = p_objAppContext.Request.QueryString[Resource._Suffix];
            // Only an exact, case-sensitive "site" is rejected here; "Site" passes and later gets
            // the re-cache checkbox in the footer.
            if (suffix.Equals(_Suffix, StringComparison.Ordinal))
            {
                p_objAppContext.Response.Write(Resource.InvalidPage, Resources.InvalidDomainOrSite);
                return;
            }
            IDictionary items = p_objAppContext.Items;
            string frmRqst = items[RequestData.FormRequestedName] as string;
            // The data sheet is looked up by the requested form name from the request items
            // together with the suffix.
            ActionData site = AuthHelper.FetchDataSheet(p_objAppContext, frmRqst, suffix);
            if (site == null)
            {
                // With no sheet, a stored redirect target is rendered only when it lacks the
                // redirect parameters; every other case gets the invalid-site page.
                if (items.Contains(RequestData.RedirectToName))
                {
                    string redirectTo = items[RequestData.RedirectToName] as string;
                    if (!redirectTo.Contains(RequestData.RedirectParameters))
                    {
                        AuthHelper.RenderPage(p_objAppContext, redirectTo);
                        return;
                    }
                }
                p_objAppContext.Response.Write(Resource.InvalidPage, Resources.InvalidDomainOrSite);
                return;
            }
            // The settings row is read at indexes 0 through 17, so it needs at least eighteen
            // entries: title, public flag, mode, view and form styles, background, cached styles,
            // form cache value, redirect or footer text, and three button flags.
            string[][] triplicate = site.Schema;
            string[] entityName = triplicate[0];
            string[] entityLabel = triplicate[1];
            string[] info = triplicate[2];
            string[][] table = site.Data;
            string title = info[0];
            string cusRedirectRqst = info[14];
            bool publicRqst;
            // A failed parse leaves publicRqst false, so an unreadable flag is handled as a
            // non-public site that needs a session.
            bool.TryParse(info[1], out publicRqst);
            string user = String.Empty;
            // This value is cached before the session check, so it is stored even when the request
            // is then sent to sign in.
            AuthHelper.CacheSessionData(p_objAppContext, Resources.SuffixFormRqstCache, info[13]);
            if (!publicRqst)
            {
                user = AuthHelper.GetSessionId(p_objAppContext);
                if (String.IsNullOrEmpty(user))
                {
                    // A non-public site with no session id renders the sign-in page with an empty
                    // target and writes nothing else.
                    AuthHelper.RenderPage(p_objAppContext, String.Empty);
                    return;
                }
            }
            string viewStyle = String.IsNullOrEmpty(info[3]) ? Resource.DividerClass : info[3];
            string formStyle = String.IsNullOrEmpty(info[4]) ? Resource._Style : info[4];
            // A value in info[14] that starts with the redirect prefix makes this a redirect to
            // viewStyle, temporary when it also ends with the temporary suffix and permanent
            // otherwise. Any other non-empty value is written later as footer HTML.
            if (!String.IsNullOrEmpty(cusRedirectRqst) && cusRedirectRqst.StartsWith(Resource.RedirectPrefix, StringComparison.Ordinal))
            {
                if (cusRedirectRqst.EndsWith(Resource.RedirectTemporarySuffix, StringComparison.Ordinal))
                {
                    p_objAppContext.Response.Redirect(viewStyle);
                    return;
                }
                p_objAppContext.Response.RedirectPermanent(viewStyle);
                return;
            }
            string bgImage = info[5];
            AuthHelper.CacheSessionData(p_objAppContext, Resources.SiteViewStyle, info[6]);
            AuthHelper.CacheSessionData(p_objAppContext, Resources.SiteFormStyle, info[7]);
            string winStyle = info[8];
            // winStyle is cached before the default below is applied, so the session receives the
            // raw value, which may be empty.
            AuthHelper.CacheSessionData(p_objAppContext, Resources.SitePropStyle, winStyle);
            AuthHelper.CacheSessionData(p_objAppContext, Resources.SiteListStyle, info[9]);
            AuthHelper.CacheSessionData(p_objAppContext, Resources.SiteHistStyle, info[10]);
            AuthHelper.CacheSessionData(p_objAppContext, Resources.SiteMoreStyle, info[11]);
            AuthHelper.CacheSessionData(p_objAppContext, Resources.SiteAuthStyle, info[12]);
            // Mode "site" hands the request to the custom page renderer. For example, "/a/b/c"
            // splits into "", "a", "b", "c", four parts, so a, b and c are passed; "x/y" has two
            // parts and passes CusSql, the fetched text and "y".
            if (_Suffix.Equals(info[2], StringComparison.Ordinal))
            {
                string[] sss = viewStyle.Split('/');
                if (sss.Length > 3)
                {
                    TemplateUtility.RenderCustomWebPage.Invoke(p_objAppContext, sss[1], sss[2], sss[3]);
                    return;
                }
                TemplateUtility.RenderCustomWebPage.Invoke(p_objAppContext, Resources.CusSql, AuthHelper.FetchText(p_objAppContext, frmRqst, suffix), sss[sss.Length - 1]);
                return;
            }

            if (String.IsNullOrEmpty(winStyle))
                winStyle = Resource.PrcLgCl;

            if (String.IsNullOrEmpty(bgImage))
                bgImage = Resource.DividerClass;

            p_objAppContext.Response.Write(PageMarkup.DocTypeDeclaration);
            p_objAppContext.Response.Write(PageMarkup.HtmlTitleHeadFormat, HttpUtility.HtmlEncode(title));
            p_objAppContext.Response.Write(PageMarkup.HeadMetaAndIcons);
            p_objAppContext.Response.Write(PageMarkup.StylesheetLinkFormat, _Theme);
            // The background setting, or its default, is written as a stylesheet href, not as an
            // image.
            p_objAppContext.Response.Write(PageMarkup.StylesheetLinkFormat, bgImage);
            p_objAppContext.Response.Write(PageMarkup.BuildResourceMarkup(_ResourceNames));
            p_objAppContext.Response.Write(Resource.HeadScriptFormat, Resource.SiteScript);
            p_objAppContext.Response.Write(Resource.WindowStyleFormat, winStyle);
            p_objAppContext.Response.Write(Resource.HeadSettingFormat, Resource.HeadSettingValue);
            p_objAppContext.Response.Write(Resource.BodyStart);
            p_objAppContext.Response.Write(_DivPage);
            p_objAppContext.Response.Write(_DivHeader);
            p_objAppContext.Response.Write(_ButtonMenu);
            p_objAppContext.Response.Write(_ButtonLogo);
            p_objAppContext.Response.Write(Resource.TitleStart);
            p_objAppContext.Response.Write(HttpUtility.HtmlEncode(title));
            p_objAppContext.Response.Write(Resource.TitleEnd);
            p_objAppContext.Response.Write(_DivInfo);
            p_objAppContext.Response.Write(_ButtonSettings);
            p_objAppContext.Response.Write(_SpanUser, HttpUtility.HtmlEncode(user));

            // The domain display name is cached in the application cache under the form name
            // wrapped in @, e.g. "@abc@". A missing or empty entry is resolved again and stored,
            // so an empty result is resolved on every request.
            string domainName = p_objAppContext.Cache["@" + frmRqst + "@"] as string;
            if (String.IsNullOrEmpty(domainName))
                p_objAppContext.Cache["@" + frmRqst + "@"] = domainName = AuthHelper.ResolveAt(p_objAppContext, frmRqst);
            p_objAppContext.Response.Write(_SpanDomain, HttpUtility.HtmlAttributeEncode(frmRqst), HttpUtility.HtmlEncode(domainName));

            // user is non-empty only for non-public sites, so public pages get no settings panel.
            // Each optional button appears only when its flag parses as true; sign-out is always
            // written inside the panel.
            if (!String.IsNullOrEmpty(user))
            {
                bool show;
                p_objAppContext.Response.Write(_DivSettings);
                if (bool.TryParse(info[15], out show) && show)
                {
                    p_objAppContext.Response.Write(_InputFollow, Resources.LabelChangeSite);
                    p_objAppContext.Response.Write(Resource.ChangeSiteSeparator);
                }
                if (bool.TryParse(info[16], out show) && show)
                {
                    p_objAppContext.Response.Write(_InputQuery, Resources.LabelDomainSettings);
                    p_objAppContext.Response.Write(Resource.SettingsSeparator);
                }
                if (bool.TryParse(info[17], out show) && show)
                {
                    p_objAppContext.Response.Write(_InputPersonal, Resources.LabelPersonalSettings);
                    p_objAppContext.Response.Write(Resource.SettingsSeparator);
                }
                p_objAppContext.Response.Write(_InputSignOut, Resources.LabelSignOut);
                p_objAppContext.Response.Write(HtmlUtility.DivisionEnd);
            }

            // These two writes close the info div and then the header div.
            p_objAppContext.Response.Write(HtmlUtility.DivisionEnd);
            p_objAppContext.Response.Write(HtmlUtility.DivisionEnd);
            p_objAppContext.Response.Write(_DivNav);
            p_objAppContext.Response.Write(HtmlUtility.DivisionStart);

            // ----------------------------------------
            // build navigation
            // ----------------------------------------

            for (int i = 0; i < table.Length; i++)
            {
                // Index i is shared by the data rows and both schema rows, so those rows need at
                // least as many entries as there are data rows; the label goes into the span's
                // data-expanded attribute.
                p_objAppContext.Response.Write(_DivArea);
                p_objAppContext.Response.Write(_NavSpan, HttpUtility.HtmlEncode(entityName[i]), HttpUtility.HtmlAttributeEncode(entityLabel[i]));
                p_objAppContext.Response.Write(HtmlUtility.UnorderedListStart);

                string[] s = table[i];
                // Each row is read as label and URL pairs, so its length has to be even;
                // {"Home","/h","List","/l"} produces two links.
                for (int j = 0; j < s.Length; j += 2)
                {
                    p_objAppContext.Response.Write(_NavLink, HttpUtility.HtmlEncode(s[j]), HttpUtility.HtmlAttributeEncode(s[j + 1]));
                }

                p_objAppContext.Response.Write(HtmlUtility.PageEnd);
                p_objAppContext.Response.Write(HtmlUtility.UnorderedListEnd);
            }

            p_objAppContext.Response.Write(HtmlUtility.PageEnd);
            p_objAppContext.Response.Write(HtmlUtility.DivisionEnd);
            p_objAppContext.Response.Write(_DivArea);

            // ----------------------------------------
            // build footer
            // ----------------------------------------

            if (suffix.Equals(_Suffix, StringComparison.OrdinalIgnoreCase))
            {
                p_objAppContext.Response.Write(_InputReCache, Resources.LabelReCache);
            }

            // The footer text is written unencoded, so info[14] is taken as HTML; when it is empty
            // the resource footer is used instead.
            if (String.IsNullOrEmpty(cusRedirectRqst))
            {
                cusRedirectRqst = Resources.FooterHtml;
            }

            p_objAppContext.Response.Write(cusRedirectRqst);
            p_objAppContext.Response.Write(HtmlUtility.PageEnd);
            p_objAppContext.Response.Write(HtmlUtility.DivisionEnd);

            p_objAppContext.Response.Write(Resource.BgImageBlock);
            p_objAppContext.Response.Write(Resource.WindowBlock);
            p_objAppContext.Response.Write(HtmlUtility.DivisionEnd);
            p_objAppContext.Response.Write(Resource.ScriptBlockStart);
            p_objAppContext.Response.Write(Resource.ScriptIncludeFormat, Resource.WindowScript);
            p_objAppContext.Response.Write(Resource.InitScriptStart);
            // The view and form styles, defaulted above, are passed to the page's initialization
            // script.
            p_objAppContext.Response.Write(Resource.ViewStyleScript, viewStyle);
            p_objAppContext.Response.Write(Resource.FormStyleScript, formStyle);
            p_objAppContext.Response.Write(Resource.InitScriptEnd);
            p_objAppContext.Response.Write(Resource.ScriptBlockEnd);
            p_objAppContext.Response.Write(PageMarkup.HtmlClose);
        }
        #endregion
    }
}

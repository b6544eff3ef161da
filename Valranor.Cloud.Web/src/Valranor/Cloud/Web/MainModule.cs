/*
 * Maps each incoming URL onto a site name and rewrites or redirects the request so later handlers
 * see a site-index, API or file path. On every request Init hands control to RouteRequest, which
 * calls getTemplatePath to walk the URL one slash-delimited segment at a time. Depending on the
 * segments, getTemplatePath hands off to redirectRootRequest, redirectRequestToTemplateFile,
 * redirectRequestWithoutRoot or isRawAttachment, and these end in RewritePath or
 * RedirectPermanent. The routing reads three static settings loaded once in the static
 * constructor, plus per-host app settings and request Items.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Text;
using System.Web;
using Valranor.Cloud.AppBase;
using Valranor.Cloud.Render;
using Valranor.Cloud.Web.Utilities;
using AppContext = Valranor.Cloud.AppBase.AppContext;

namespace Valranor.Cloud.Web
{
    public class MainModule: IHttpModule, IAppRouteModule
    {
        #region Fields

        private const char ForwardSlash = '/';
        private const string SiteIndex = "Site.ashx?site=";

        /// <summary>
        /// App setting naming the site that root-level and storage requests fall back to; when
        /// empty, such requests resolve to no site.
        /// </summary>
        private static readonly string FileRootValue;

        /// <summary>
        /// Pipe-delimited, upper-cased list of first segments that are returned as the site name
        /// without any path rewriting, e.g. a setting "a|b" becomes "|A|B|".
        /// </summary>
        private static readonly string RootElement;

        /// <summary>
        /// True only when the AttachmentMode setting equals FieldRenderer.StorageKey ignoring case;
        /// it gates every isRawAttachment check.
        /// </summary>
        private static readonly bool ExposeRawAttachments;

        #endregion


        static MainModule()
        {
            FileRootValue = ConfigurationManager.AppSettings[FieldRenderer.FileRootElement];

            RootElement = ConfigurationManager.AppSettings[RenderSection.DefaultRoot];
            // Wrapping the list in pipes lets one Contains test on "|SEG|" match whole entries
            // only, so "AB" does not match inside "|ABC|".
            if (!string.IsNullOrEmpty(RootElement))
                RootElement = '|' + RootElement.Replace("null", "")
                                             .ToUpperInvariant() + '|';
            else
                RootElement = string.Empty;

            ExposeRawAttachments = string.Equals(FieldRenderer.StorageKey,
                                                ConfigurationManager.AppSettings["AttachmentMode"],
                                                StringComparison.OrdinalIgnoreCase);
        }

        #region Ctor

        public void Init(HttpApplication context)
        {
            context.BeginRequest += (sender, e) =>
                {
                    HttpApplication application = (HttpApplication)sender;
                    AppContext appContext = new WebAppContext(application.Context);

                    // A false result means a redirect was issued or no site resolved, so the rest
                    // of the pipeline is skipped.
                    if (!RouteRequest(appContext))
                        application.CompleteRequest();
                };
        }

        /// <summary>
        /// Returns false when no site name was resolved; otherwise stores it under "DomainName" for
        /// later stages.
        /// </summary>
        public bool RouteRequest(AppContext context)
        {
            string template = getTemplatePath(context);
            if (string.IsNullOrEmpty(template))
                return false;

            // Later stages read the resolved domain from the request items.
            context.Items["DomainName"] = template;

            return true;
        }


        /// <summary>
        /// Returns the site name for the request, or null after a redirect or when nothing matches;
        /// as side effects it may rewrite the path and set Items entries.
        /// </summary>
        private static string getTemplatePath(AppContext context)
        {
            // A host listed in app settings maps straight to a site, so the URL then carries no
            // site segment.
            string requestHost = ConfigurationManager.AppSettings[context.Request.Url.Host];
            string rawUrl = context.Request.RawUrl;

            int secondIndex;
            // Parsing starts at 1 to skip the leading slash; nextSegment marks the end of the
            // current segment.
            int startSegment = 1;
            int nextSegment = rawUrl.IndexOf(ForwardSlash, startSegment);
            if (nextSegment < 0)
            {
                if (!string.IsNullOrEmpty(requestHost))
                {
                    return redirectRootRequest(startSegment, rawUrl, requestHost, context);
                }
                else
                {
                    secondIndex = rawUrl.IndexOf('?', startSegment);
                    // "/?x", "/" and any URL containing a dot are served from the file-root site
                    // instead of being redirected.
                    if (secondIndex == startSegment || rawUrl.Length < 2 || rawUrl.IndexOf('.') > -1)
                    {
                        if (string.IsNullOrEmpty(FileRootValue))
                            return null;

                        return redirectRootRequest(startSegment, rawUrl, FileRootValue, context);
                    }

                    // Adds the missing slash before any query, e.g. "/abc?x=1" becomes "/abc/?x=1"
                    // and "/abc" becomes "/abc/"; returning null ends the request.
                    context.Response.RedirectPermanent(secondIndex > -1
                        ? rawUrl.Insert(secondIndex, ForwardSlash.ToString())
                        : rawUrl + ForwardSlash);
                    return null;
                }
            }

            string segment;
            // Without a host mapping the first segment is the site, e.g. "/acme/customers/" gives
            // "acme", and parsing moves on to the next segment.
            if (requestHost is null)
            {
                segment = rawUrl.Substring(startSegment, nextSegment - startSegment);

                if (RootElement.Contains('|' + segment.ToUpperInvariant() + '|'))
                    return segment;

                // The "StorageName" segment sends the rest of the URL to file storage under the
                // file-root site.
                if (string.Equals("StorageName", segment, StringComparison.OrdinalIgnoreCase))
                {
                    redirectRequestWithoutRoot(nextSegment, rawUrl, context);
                    return FileRootValue;
                }

                startSegment = nextSegment + 1;
                nextSegment = rawUrl.IndexOf(ForwardSlash, startSegment);
            }
            else
                segment = requestHost;

            if (ExposeRawAttachments && rawUrl.IndexOf(FieldRenderer.AttachmentElement, StringComparison.Ordinal) > 0
                && isRawAttachment(context))
            {
                return segment;
            }

            // Only one segment remains after the site, so the request is treated like a root
            // request for that site.
            if (nextSegment < 0)
                return redirectRootRequest(startSegment, rawUrl, segment, context);

            // The segment after the site is the entity type, e.g. "customers" in
            // "/acme/customers/"; it is kept in Items for later handlers.
            string requestType = rawUrl.Substring(startSegment, nextSegment - startSegment);
            if (string.Equals(Constants.FileEntity, requestType, StringComparison.OrdinalIgnoreCase))
            {
                redirectRequestWithoutRoot(nextSegment, rawUrl, context);
                return segment;
            }
            context.Items[Constants.EntityType] = requestType;

            startSegment = nextSegment + 1;
            nextSegment = rawUrl.IndexOf(ForwardSlash, startSegment);
            // Three or more segments are left unrewritten unless the third one is AllowIndex.
            if (nextSegment > -1)
            {
                string allowIndex = rawUrl.Substring(startSegment, nextSegment - startSegment);
                if (string.Equals(Constants.AllowIndex, allowIndex, StringComparison.OrdinalIgnoreCase))
                    redirectRequestWithoutRoot(nextSegment, rawUrl, context);

                return segment;
            }

            // A URL ending right after the type's slash is rewritten to the API path for that
            // type.
            if (startSegment >= rawUrl.Length)
            {
                context.RewritePath(ForwardSlash + Constants.ApiPath + requestType);
                return segment;
            }

            string page = rawUrl.Substring(startSegment);
            secondIndex = page.IndexOf('?');
            if (secondIndex > -1 && ExposeRawAttachments && rawUrl.IndexOf(Constants.ApiPath, StringComparison.Ordinal) > 0
                && isRawAttachment(context))
            {
                return segment;
            }

            // "/acme/customers/?a=1" gives page "?a=1", so the rewrite becomes "/" + ApiPath +
            // "customers&a=1".
            if (secondIndex == 0)
            {
                page = Constants.ApiPath + requestType + '&' + page.Substring(1);
                context.RewritePath(ForwardSlash + page);
                return segment;
            }

            // Pages the template lookup declines are served as a plain path relative to the root.
            if (!redirectRequestToTemplateFile(requestType, page, segment, context))
                context.RewritePath(ForwardSlash + page);

            return segment;
        }

        /// <summary>
        /// Handles URLs that name no type segment; it returns the given site, or null after a
        /// trailing-slash redirect.
        /// </summary>
        private static string redirectRootRequest(int startSegment, string rawUrl, string requestHost,
                                                  AppContext context)
        {
            string page;
            string site;
            // An empty remainder goes to the site index, with the site passed through
            // AuthHelper.ResolveDollar first.
            if (startSegment >= rawUrl.Length)
            {
                site = AuthHelper.ResolveDollar(context, requestHost);
                string pageWithSite = SiteIndex + site;
                context.Items[Constants.EntityType] = site;
                context.RewritePath(ForwardSlash + pageWithSite);
                return requestHost;
            }

            page = rawUrl.Substring(startSegment);
            int queryIndex = page.IndexOf('?');
            if (queryIndex > -1 && ExposeRawAttachments
                && rawUrl.IndexOf(FieldRenderer.AttachmentElement, StringComparison.Ordinal) > 0
                && isRawAttachment(context))
            {
                return requestHost;
            }

            if (queryIndex == 0)
            {
                site = AuthHelper.ResolveDollar(context, requestHost);
                context.Items["SiteName"] = site;
                page = SiteIndex + site + '&' + page.Substring(1);
                context.RewritePath(ForwardSlash + page);
                return requestHost;
            }

            // A name with no dot is treated as a folder and redirected with a trailing slash.
            if (page.IndexOf('.') < 0)
            {
                context.Response.RedirectPermanent(page + ForwardSlash);
                return null;
            }

            site = AuthHelper.ResolveDollar(context, requestHost);
            if (!redirectRequestToTemplateFile(site, page, requestHost, context))
            {
                context.Items["SiteName"] = site;
                context.RewritePath(ForwardSlash + page);
            }
            return requestHost;
        }

        /// <summary>
        /// Returns false only when page holds AllowIndex with nothing after it, or with '?' right
        /// after it (judged by the character five past the match); the caller then rewrites to the
        /// page itself.
        /// </summary>
        private static bool redirectRequestToTemplateFile(string type, string page, string site, AppContext context)
        {
            int indexPosition = page.IndexOf(Constants.AllowIndex, StringComparison.OrdinalIgnoreCase);
            if (indexPosition > -1)
            {
                if (page.Length <= indexPosition + 5 || page[indexPosition + 5] == '?')
                    return false;
            }

            // This match is case-sensitive, unlike the case-insensitive FileEntity test in
            // getTemplatePath.
            if (string.Equals(Constants.FileEntity, type, StringComparison.Ordinal))
            {
                redirectRequestWithoutRoot(-1, page, context);
                return true;
            }

            // Fetched template text becomes the type passed to redirectRequestToSite; empty text
            // falls back to the site index with no site value.
            string text = AuthHelper.FetchText(context, site, type);
            if (string.IsNullOrEmpty(text))
                context.RewritePath(ForwardSlash + SiteIndex);
            else
                redirectRequestToSite("template", text, page, context);

            return true;
        }

        /// <summary>
        /// Parses the URL after the slash at firstIndex (-1 means from the start) as host, type and
        /// page; one or two segments go to Constants.FilePath instead.
        /// </summary>
        private static void redirectRequestWithoutRoot(int firstIndex, string rawUrl, AppContext context)
        {
            int startIndex = firstIndex + 1;
            int nextIndex = rawUrl.IndexOf(ForwardSlash, startIndex);
            if (nextIndex < 0)
            {
                string requestHost3 = rawUrl.Length > startIndex ? rawUrl.Substring(startIndex) : string.Empty;
                // A leading "attachment" is swapped for FieldRenderer.AttachmentElement, keeping
                // the rest of the name.
                if (requestHost3.StartsWith("attachment", StringComparison.OrdinalIgnoreCase))
                    requestHost3 = FieldRenderer.AttachmentElement + requestHost3.Substring("attachment".Length);
                context.RewritePath(Constants.FilePath + requestHost3);
                return;
            }

            string requestHost = rawUrl.Substring(startIndex, nextIndex - startIndex);

            startIndex = nextIndex + 1;
            nextIndex = rawUrl.IndexOf(ForwardSlash, startIndex);
            // With two segments, only the second is kept for the file path and the first is
            // dropped.
            if (nextIndex < 0)
            {
                string requestHost2 = rawUrl.Length > startIndex ? rawUrl.Substring(startIndex) : string.Empty;
                context.RewritePath(Constants.FilePath + requestHost2);
                return;
            }

            string type = rawUrl.Substring(startIndex, nextIndex - startIndex);

            startIndex = nextIndex + 1;
            string page = rawUrl.Substring(startIndex);
            if  (TemplateUtility.IsTemplateFile(page))
            {
                context.Items["template"] = "template";
            }

            redirectRequestToSite(requestHost, type, page, context);
        }

        /// <summary>
        /// Builds "/Site.ashx?site=" + host + TypeParameter + type + "&amp;p" + page, e.g. host
        /// "acme", type "t", page "home.html?a=1" yields "...site=acme" + TypeParameter +
        /// "t&amp;phome.html&amp;a=1".
        /// </summary>
        private static void redirectRequestToSite(string requestHost, string type, string page,
                                                  AppContext context)
        {
            var sb = new StringBuilder("/" + SiteIndex + requestHost);
            sb.Append(FieldRenderer.TypeParameter);
            sb.Append(type);
            sb.Append("&p");
            // Only the first '?' in page becomes '&', so its query joins the outer query string.
            int index = page.IndexOf('?');
            if (index > -1)
            {
                if (page.IndexOf("&p", index, StringComparison.OrdinalIgnoreCase) > -1)
                    context.Items["template"] = "_File";
                char[] pageChars = page.ToCharArray();
                pageChars[index] = '&';
                page = new string(pageChars);
            }
            sb.Append(page);
            context.RewritePath(sb.ToString());
        }
        

        /// <summary>
        /// Returns true after rewriting to the attachment handler when the query holds a recognised
        /// attachment key, rebuilding the current URL without that key as the target page.
        /// </summary>
        private static bool isRawAttachment(AppContext context)
        {
            var query = context.Request.Url.Query;
            var collection = HttpUtility.ParseQueryString(query);
            string attachmentName;
            string rawAttachment = getAttachmentName(collection, out attachmentName);
            if (rawAttachment is null)
                return false;

            // Null here means the match came from an entry without a key, so the key must be cut
            // from the serialised text instead of removed by name.
            string exclude = collection[rawAttachment];

            string topage;

            if (exclude != null)
            {
                collection.Remove(rawAttachment);
                topage = collection.ToString();
            }
            else
            {
                // Removes the last occurrence of the encoded key text and any '?' or '&' left at
                // either end.
                topage = collection.ToString();
                string encodedAttachment = HttpUtility.UrlEncode(rawAttachment);
                int index = topage.LastIndexOf(encodedAttachment, StringComparison.Ordinal);
                string removed = topage.Remove(index, encodedAttachment.Length);
                topage = removed.Trim('?', '&');
            }
            string page = context.Request.Url.GetLeftPart(UriPartial.Path);
            if (!string.IsNullOrEmpty(topage))
                page += '?' + topage;

            if (!string.IsNullOrEmpty(exclude))
                page = page + '&' + exclude;

            // The page is URL-encoded, so it holds no literal '?' and redirectRequestToSite
            // appends it unchanged.
            redirectRequestToSite("attachment", attachmentName, HttpUtility.UrlEncode(page), context);

            return true;
        }

        /// <summary>
        /// Returns the first query key, in collection order, that equals AttachmentElement + prefix
        /// + "=", and gives the matched prefix through value; both are null when none match.
        /// </summary>
        private static string getAttachmentName(NameValueCollection collection, out string value)
        {
            var attachmentPrefixes = new []
            {
                FieldRenderer.AttachmentElement,
                FieldRenderer.AttachOptionButtons,
                FieldRenderer.ApiAttachment,
                FieldRenderer.AttachmentOption
            };

            for (int index = 0; index < collection.Keys.Count; ++index)
            {
                // Query entries without '=' are stored under a null key, so their value text is
                // tested as the key.
                string key = collection.Keys[index] ?? collection[index];
                foreach (string prefix in attachmentPrefixes)
                {
                    string equalPrefix = FieldRenderer.AttachmentElement + prefix + '=';
                    if (equalPrefix.Equals(key, StringComparison.Ordinal))
                    {
                        value = prefix;
                        return equalPrefix;
                    }
                }
            }
            value = null;
            return null;
        }

        #endregion
        #region IHttpModule Members

        /// <summary>
        /// Nothing to release; the module keeps no per-instance resources.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion
    }
}

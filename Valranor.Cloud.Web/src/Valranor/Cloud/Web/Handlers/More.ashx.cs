/*
 * Renders an HTML filter panel for one entity named in the query string. The handler reads the e,
 * r and work parameters and loads the entity's description through a describeObject action. If the
 * described fields lack Attachment, it writes an error message and stops. Otherwise it writes
 * stylesheet and markup fragments from a resource class in a fixed opening-then-closing order,
 * with one filter link per described data row. The current filter comes from session data and
 * falls back to a default.
 */
using Valranor.Cloud.Web.ActionServiceReference;
using Valranor.Cloud.AppBase;
using AppContext = Valranor.Cloud.AppBase.AppContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Valranor.Cloud.Web.Handlers
{
	public class More : IHttpHandler
	{
		private const string ItematicCss = "Attachment/More.css";
		private const string ItematicJs = "Attachment/More.js";

		private const string FormatSectionPageDetailResourceStart = "<div id='nav' data-entity='{0}' data-rid='{1}' data-filter='{2}'>";
		private const string FormatSectionPageDetailResourceLink = "<li><a data-work='{0}' href='{2}'>{1}</a></li>";
		private const string FormatNameFilesOrderBy = "filter";

		public bool IsReusable
        {
            get
            {
                return true;
            }
        }

        public void ProcessRequest(HttpContext context)
        {
			AppContext appContext = AppContext.Current;
			ProcessMore(appContext);
		}

		private static void ProcessMore(AppContext appContext)
		{
			string entityName = appContext.Request.QueryString["e"];
			if (string.IsNullOrEmpty(entityName))
			{
				// A missing or empty e parameter aborts the request before any output is written;
				// r and work may be absent and then stay null.
				throw new ArgumentNullException("entityName");
			}
			string recordId = appContext.Request.QueryString["r"];
			string work = appContext.Request.QueryString["work"];


			var getAction = new ActionRequest()
			{
				ActionName = "describeObject",
				Input = new Record
				{
					EntityName = entityName,
				}
			};
			DataSheet dsDescribeObject = AuthHelper.LoadDataSheet("describeObject", entityName, appContext, getAction);
			// The second schema row is read as the list of field names, so the schema must hold at
			// least two rows.
			var fields = new List<string>(dsDescribeObject.Schema[1]);
			if (!fields.Contains("Attachment"))
			{
				appContext.Response.Write(SectionPageDetailResourceAddins.ErrorNoAttachment);
				return;
			}

			// A null session value is replaced by the default filter.
			var filter = AuthHelper.ReadSessionData(appContext, "filter") ?? SectionPageDetailResourceAddins.FilterFilterDefault;
			appContext.Response.Write(SectionPageDetailResourceAddins.Css);
			appContext.Response.Write(SectionPageDetailResourceAddins.CssMoreContent, SectionPageDetailResourceAddins.CssMoreFile);

			appContext.Response.Write(SectionPageDetailResourceAddins.Html);
			appContext.Response.Write(SectionPageDetailResourceAddins.HtmlMainStart, filter);
			appContext.Response.Write(SectionPageDetailResourceAddins.HtmlMainCaption, SectionPageDetailResourceAddins.FiltersCaption);
			appContext.Response.Write(SectionPageDetailResourceAddins.HtmlMainNavStart);
			// Query values are attribute-encoded because they are written into the navigation
			// markup; record and work may be null here.
			appContext.Response.Write(SectionPageDetailResourceAddins.HtmlNavigationStart, HttpUtility.HtmlAttributeEncode(entityName), HttpUtility.HtmlAttributeEncode(recordId), HttpUtility.HtmlAttributeEncode(work));
			string[][] options = dsDescribeObject.Data;
			appContext.Response.Write(SectionPageDetailResourceAddins.HtmlMainFilterStart);

			foreach (string[] option in options)
			{
				// Each row needs at least three columns: the first two go into the link, and an
				// empty third column is replaced by the default prompt.
				string prompt = !string.IsNullOrEmpty(option[2]) ? option[2] : SectionPageDetailResourceAddins.PromptFilterTategory;
				appContext.Response.Write(SectionPageDetailResourceAddins.HtmlMainFilterLink, option[0], option[1], prompt);
			}

			// The filter list, then the navigation, then the main section are closed, reversing
			// the order in which they were opened.
			appContext.Response.Write(SectionPageDetailResourceAddins.HtmlMainFilterEnd);
			appContext.Response.Write(SectionPageDetailResourceAddins.HtmlNavigationEnd);

			appContext.Response.Write(SectionPageDetailResourceAddins.HtmlMainEnd);
		}
	}
}

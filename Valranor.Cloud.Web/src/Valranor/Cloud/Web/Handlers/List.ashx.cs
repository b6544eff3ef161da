/*
 * Renders an HTML attachment panel for one record of an entity, named by the "e" and "r" query
 * values. ProcessRequest passes the ambient AppContext to ProcessList. ProcessList reads the
 * record's schema and hands off to AuthHelper.RenderPage when the schema has no "Attachment"
 * field. Otherwise it streams styles, scripts, a toolbar shaped by the FilterExtension query
 * value, and one block per file returned by a second action call. One ActionRequest is built once
 * and reused for both calls, so the order of its fields matters. CutExtension maps the chosen
 * extension filter to one of four SectionPageDetailResourceAddins strings that go into the
 * toolbar.
 */
using Valranor.Cloud.Web.ActionServiceReference;
using Valranor.Cloud.AppBase;
using AppContext = Valranor.Cloud.AppBase.AppContext;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;

namespace Valranor.Cloud.Web.Handlers
{
	public class List : IHttpHandler
	{
		/// <summary>
		/// These two paths are also the first two entries of Addins.
		/// </summary>
		private const string ItematicCss = "Attachment/List.css";
		private const string ItematicJs = "Attachment/List.js";

		/// <summary>
		/// Placeholders are, in order, the entity name, the record id and the file ordering.
		/// </summary>
		private const string FormatSectionPageDetailResourceStart = "<div id='divData' data-entity='{0}' data-rid='{1}' data-filesOrderBy='{2}'>";
		private const string FormatSectionPageDetailResourceForm = "<form enctype='multipart/form-data' method='post' id='frmMain' action=''>";
		private const string FormatSectionPageDetailResourceEnd = "</form>";

		private const string FormatSectionPageDetailResourceFileStart = "<div id='fileWrapper'><input type='file' id='inFile' name='inFile' multiple='multiple' /><div id='fileWrapperContent'></div></div>";


		private const string FormatSectionPageDetailResourceFileWrapperStart = "<div data-file='{0}' class='divFileItem'>";
		private const string FormatSectionPageDetailResourceFileThumbStart = "<img src='Attachment/Draw.png?ext={0}' alt='{0}' class='imgFileIcon'/>";

		private const string FormatSectionPageDetailResourceFileSectionStart = "<section class='{0}'>";
		private const string FormatSectionPageDetailResourceFileSectionEnd = "</section>";

		/// <summary>
		/// The three placeholders become path segments after "Attachment/", in the same order as
		/// the entity, record and file name passed for HtmlFileAnchorStart.
		/// </summary>
		private const string FormatSectionPageDetailResourceFileAnchorStart = "<a class='anchorFile' target='_blank' href='Attachment/{0}/{1}/{2}'>";
		private const string FormatSectionPageDetailResourceFileAnchorEnd = "</a>";

		private const string FormatSectionPageDetailResourceFileSizeDescriptionStart = "<span data-format='datetime'>";

		private const string FormatSectionPageDetailResourceFrameWork = "<iframe name='workFrame' id='workFrame' src='about:blank' style='display:none'></iframe>";
		private const string FormatSectionPageDetailResourceFrameDown = "<iframe name='downFrame' id='downFrame' src='about:blank' style='display:none'></iframe>";

		private const string FormatIdDel = "<button id='btnDel'><svg class='icon'><use href='Attachment/all-icons.svg#trash'></use></svg></i></button>";
		/// <summary>
		/// Both sort buttons share the id btnSort and differ only in data-sortDirection;
		/// ProcessList writes just one of them per page through fOrderByCmd.
		/// </summary>
		private const string FormatIdSortDown = "<button id='btnSort' data-sortDirection='down'><svg class='icon'><use href='Attachment/all-icons.svg#sort-arrow-down'></use></svg></button>";
		private const string FormatIdSortUp = "<button id='btnSort' data-sortDirection='up'><svg class='icon'><use href='Attachment/all-icons.svg#sort-arrow-up'></use></svg></button>";

		private const string FormatNameFilesOrderBy = "filesOrderBy";
		private const string FormatIdRef = "<button id='btnRef'><svg class='icon'><use href='Attachment/all-icons.svg#refresh'></use></svg></button>";

		/// <summary>
		/// Each inner array holds a single resource path; the whole table is passed as the option
		/// set to AuthHelper.ChooseOption.
		/// </summary>
		private static readonly string[][] Addins = new string[][]
                {
                  new string[] { ItematicCss},
                  new string[] { ItematicJs},
                  new string[] { "MediumEditor.Built/css/medium-editor.min.css"},
                  new string[] { "MediumEditor.Built/js/medium-editor.min.js"},
                  new string[] { "MediumEditor.Built/css/themes/beagle.min.css"},
                  new string[] { "Medium.Controls.css"},
                  new string[] { "Medium.Controls.js"},
                  new string[] { "Alertify.js/alertify.min.js"},
                };

		/// <summary>
		/// The handler keeps no per-request instance fields; everything a request needs lives in
		/// the AppContext passed to the static ProcessList, so ASP.NET may hand one instance to
		/// many requests.
		/// </summary>
		public bool IsReusable
        {
            get
            {
                return true;
            }
        }

        public void ProcessRequest(HttpContext context)
        {
			// The HttpContext argument is not used; the request and response come from
			// AppContext.Current instead.
			AppContext appContext = AppContext.Current;
			ProcessList(appContext);
		}

		private static void ProcessList(AppContext appContext)
		{
			// A missing or empty value for either query key stops the request with
			// ArgumentNullException before any output is written.
			string entityName = appContext.Request.QueryString["e"];
			if (string.IsNullOrEmpty(entityName))
			{
				throw new ArgumentNullException("e");
			}
			string recordId = appContext.Request.QueryString["r"];
			if (string.IsNullOrEmpty(recordId))
			{
				throw new ArgumentNullException("r");
			}

			var getAction = new ActionRequest()
			{
				ActionName = "readObject",
				Input = new Record
				{
					EntityName = entityName,
					Fields = new Field[] {
				new Field()
				{
					// The key is built from the entity name, so entity "Invoice" with r=42 sends
					// InvoiceId=42.
					Key = entityName + "Id",
					Value = recordId
				},
				new Field()
				{
					Key = "IncludeDataCollections",
					Value = ""
				}
					}
				}
			};
			DataSheet dsDetailObject = AuthHelper.LoadDataSheet("getObject", entityName, appContext, getAction);
			// Schema[1] is taken as the list of field names; every later Contains check on it is
			// exact and case-sensitive.
			var fields = new List<string>(dsDetailObject.Schema[1]);
			if (!fields.Contains("Attachment"))
			{
				AuthHelper.RenderPage(appContext, fields);
				return;
			}

			// The ?? only covers a null session value; an empty string read from the session is
			// kept as it is.
			var filesOrderBy = AuthHelper.ReadSessionData(appContext, "filesOrderBy") ?? "CreatedOn desc";

			appContext.Response.Write(SectionPageDetailResourceAddins.CssStart);
			appContext.Response.Write(SectionPageDetailResourceAddins.CssContent, SectionPageDetailResourceAddins.CssListFile);
			appContext.Response.Write(SectionPageDetailResourceAddins.Html);
			appContext.Response.Write(SectionPageDetailResourceAddins.ScriptOpen, filesOrderBy);
			appContext.Response.Write(SectionPageDetailResourceAddins.Script, SectionPageDetailResourceAddins.ScriptListFile);
			appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileContents);
			// The empty string is the last argument, and extensionFilter is used below as a string
			// without a null check.
			string extensionFilter = AuthHelper.ChooseOption(
				"getExtensionFilter",
				entityName,
				appContext,
				Addins,
				""
				);

			string fName = CutExtension(extensionFilter);
			// For example "name desc" or "Name DESC" selects the down button; any other value,
			// including "", selects the up button.
			string fOrderByCmd = extensionFilter.EndsWith("desc", StringComparison.OrdinalIgnoreCase) ?
				FormatIdSortDown :
				FormatIdSortUp;
			string filterExtension = appContext.Request.QueryString["FilterExtension"];
			// With no FilterExtension the simple toolbar is written; the value "dir" in any letter
			// case writes no toolbar at all; any other value writes the grid toolbar.
			if (string.IsNullOrEmpty(filterExtension))
			{
				appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileContentsSimpleStart);
				if (fields.Contains("Attachment"))
				{
					appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileContentsAttachmentStart);
					appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileContentsAttachmentEnd);
					appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileContentsAttachmentButton);
				}
				appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileContentsSimpleMiddle);
				if (fields.Contains(SectionPageDetailResourceAddins.FieldSimpleCommand))
				{
					appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileContentsSimpleCommand);
				}
				appContext.Response.Write(fName);
				appContext.Response.Write(fOrderByCmd);
				appContext.Response.Write(FormatIdRef);
				appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileContentsSimpleEnd);
				appContext.Response.Write(SectionPageDetailResourceAddins.HtmlSectionEnd);
			}
			else if (!filterExtension.Equals("dir", StringComparison.OrdinalIgnoreCase))
			{
				appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileContentsGridStart);
				// Only the exact Environment.NewLine sequence is removed, so "jpg,\r\npng" on
				// Windows becomes ["jpg", "png"]. Spaces stay in place: "jpg, png" yields " png",
				// which does not match "png". Matching is case-sensitive, so "JPG" does not count.
				string[] fExtensions = filterExtension.Replace(Environment.NewLine, string.Empty).Split(',');
				if (fExtensions.Contains("pdf") && fields.Contains("Thumb"))
				{
					appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileContentsAttachmentStart);
					appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileContentsGridThumbStart);
					appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileContentsGridThumbEnd);
				}

				// The image toolbar section opens if either spelling is present, but the jpg
				// thumbnail part below needs "jpg" itself.
				bool emRes = fExtensions.Contains("jpg") || fExtensions.Contains("jpeg");
				if (emRes)
				{
					appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileContentsGridFileUpdateStart);
					if (fExtensions.Contains("jpg") && fields.Contains("JpgThumbFilePath"))
					{
						appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileContentsGridFileUpdateThumbJpgStart);
					}

					if (fExtensions.Contains(SectionPageDetailResourceAddins.GridSortExtension))
					{
						appContext.Response.Write(fName);
						appContext.Response.Write(fOrderByCmd);
					}

					if (fExtensions.Contains(SectionPageDetailResourceAddins.GridAttachmentExtension))
					{
						appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileContentsGridFileUpdateAttachemntStart);
					}
					appContext.Response.Write(SectionPageDetailResourceAddins.HtmlSectionEnd);
				}
				appContext.Response.Write(SectionPageDetailResourceAddins.HtmlNavigationEnd);
			}

			// All three values are attribute-encoded because they come from the query string or
			// from ChooseOption.
			appContext.Response.Write(SectionPageDetailResourceAddins.HtmlObject, HttpUtility.HtmlAttributeEncode(entityName), HttpUtility.HtmlAttributeEncode(recordId), HttpUtility.HtmlAttributeEncode(extensionFilter));
			getAction.ActionName = SectionPageDetailResourceAddins.ActionListFiles;
			// Fields[1] held IncludeDataCollections for the first call and now carries the filter,
			// while Fields[0] still holds the record key. Reordering the initializer above would
			// send the filter in the wrong slot.
			getAction.Input.Fields[1].Value = extensionFilter;
			ActionResponse listResponse = AuthHelper.PerformAction(appContext, getAction);
			// The cast gives null for a null Output or any type other than Record[], and both
			// cases go to the error branch.
			Record[] files = listResponse.Output as Record[];
			if (files == null)
			{
				appContext.Response.Write(SectionPageDetailResourceAddins.HtmlErrorStart);
				appContext.Response.Write(listResponse.ErrorMessage);
				appContext.Response.Write(SectionPageDetailResourceAddins.HtmlSpanEnd);
			}
			else
			{
				foreach (Record file in files)
				{
					// Values are read by position: name, description, size. A value of another
					// type becomes null through "as", so a size stored as anything other than a
					// boxed double shows as blank.
					string fileName = file.Fields[0].Value as string;
					string description = file.Fields[1].Value as string;
					double? size = file.Fields[2].Value as double?;
					appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileWrapperStart, HttpUtility.HtmlAttributeEncode(fileName));
					// "a.tar.gz" gives ".gz", which is trimmed to "gz"; a name without a dot gives
					// "". A null name gives null here, but Uri.EscapeDataString then throws for it
					// when the anchor is written.
					string extension = Path.GetExtension(fileName);
					if (extension != null)
					{
						extension = extension.TrimStart('.');
					}
					appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileThumb, HttpUtility.HtmlAttributeEncode(extension));
					appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileNameSectionStart, SectionPageDetailResourceAddins.FileNameSectionClass);
					// The file name is percent-escaped as a path segment rather than HTML-encoded,
					// so characters such as "/" or "#" cannot split the link path.
					appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileAnchorStart, HttpUtility.HtmlAttributeEncode(entityName), HttpUtility.HtmlAttributeEncode(recordId), Uri.EscapeDataString(fileName));
					appContext.Response.Write(HttpUtility.HtmlEncode(fileName));
					appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileAnchorEnd);
					appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileDescriptionSectionStart, SectionPageDetailResourceAddins.FileDescriptionSectionClass);
					appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileDescriptionStart);
					appContext.Response.Write(HttpUtility.HtmlEncode(description));
					appContext.Response.Write(SectionPageDetailResourceAddins.HtmlSpanEnd);
					appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileSizeStart);
					// The size is truncated, not rounded: 12.9 is written as 12 followed by
					// SizeUnit.
					appContext.Response.Write(size.HasValue ? string.Concat((object)(int)size.Value, SectionPageDetailResourceAddins.SizeUnit) : "");
					appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileSizeEnd);
					appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileSectionEnd);
					appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileWrapperEnd);
					// Every file block ends with its own HtmlSectionEnd after its wrapper is
					// closed.
					appContext.Response.Write(SectionPageDetailResourceAddins.HtmlSectionEnd);
				}
			}

			// The closing markup, hidden frames and script are written after the file list whether
			// or not the listing failed.
			appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFileContentsEnd);
			appContext.Response.Write(SectionPageDetailResourceAddins.HtmlFrames);
			appContext.Response.Write(SectionPageDetailResourceAddins.ScriptContent);
			appContext.Response.Write(SectionPageDetailResourceAddins.ScriptClose);
		}

		/// <summary>
		/// The prefix tests run in this order and the first match wins, ignoring case. "image/png"
		/// gives NavigationImageType, "application/pdf" gives
		/// HtmlFileContentsGridFileUpdateThumbJpgType, and "" or any other value gives
		/// NavigationAnyType.
		/// </summary>
		private static string CutExtension(string extensionFilter)
		{
			if (extensionFilter.StartsWith("image", StringComparison.OrdinalIgnoreCase)) {
				return SectionPageDetailResourceAddins.NavigationImageType;
			}
			if (extensionFilter.StartsWith("MediumEditor.Built/css/themes/beagle.min.css", StringComparison.OrdinalIgnoreCase)) {
				return SectionPageDetailResourceAddins.NavigationSheetType;
			}
			if (extensionFilter.StartsWith("application/pdf", StringComparison.OrdinalIgnoreCase)) {
				return SectionPageDetailResourceAddins.HtmlFileContentsGridFileUpdateThumbJpgType;
			}
			return SectionPageDetailResourceAddins.NavigationAnyType;
		}
	}
}

/*
 * Serves an HTML store page listing application tiles read from a Configuration.xml file under a
 * configured domain root. The static constructor reads app settings once per app domain, and every
 * request shares them. ProcessRequest first builds a PlaceHolder holding either an error div or
 * one tile per store entry. It then writes, in order, the head tags, the inline styles, the script
 * tag, PageHeader, the rendered placeholder and PageFooter to AppContext.Current's response. The
 * tile builders turn each XML entry into nested div, span and anchor controls.
 */
using System;
using System.IO;
using System.Web;
using System.Xml;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Valranor.Cloud.AppBase;
using Valranor.Cloud.WebInstall.Properties;
using System.Configuration;
using AppContext = Valranor.Cloud.AppBase.AppContext;

namespace Valranor.Cloud.WebInstall.Handlers
{
	public class Store : IHttpHandler
	{
		/// <summary>
		/// Template whose {0} receives the store title; it closes the head and opens the body, the
		/// form and the mainContainer div that PageFooter later closes, so the two must stay
		/// paired.
		/// </summary>
		private const string PageHeader = "\n</head>\n<body>\n\t<form id='mainForm'>\n\t\t<div>\n\t\t\t<div id='divHead'>\n\t\t\t\t<img src='Images/icon-32.png' />&nbsp;<span id='pageTitle'>{0}</span>\n\t\t\t</div>\n\t\t\t<div id='divMenu'></div>\n\t\t</div>\n\t\t<div id='mainContainer'>";
		/// <summary>
		/// Closes the form and container opened by PageHeader and appends the domain prompt; its
		/// onclick and onkeyup handlers are named here but not defined in this handler.
		/// </summary>
		private const string PageFooter = "\n\t\t</div>\n\t</form>\n\t<div id='prompt'>\n\t\t<div>\n\t\t\t<div id='closePrompt' onclick='btnCloseClick();'>x</div>\n\t\t</div>\n\t\t<div>\n\t\t\t<div class='haveDomain'>Have a domain in Valranor Cloud?</div>\n\t\t\t<div>\n\t\t\t\t<input type='button' id='btnHave' value='Yes' onclick='btnHaveClick();' />\n\t\t\t\t<input type='button' id='btnCreate' value='Create Now!' onclick='btnCreateClick();' />\n\t\t\t</div>\n\t\t\t<div id='enterDomainName'>\n\t\t\t\t<label>Domain Name</label>\n\t\t\t\t<input type='text' id='txtDomainName' onkeyup='txtDomainKeyPress(event);' />\n\t\t\t\t<div>\n\t\t\t\t\t<input type='button' id='btnContinue' value='Continue' onclick='btnContinueClick();' />\n\t\t\t\t</div>\n\t\t\t</div>\n\t\t</div>\n\t</div>\n</body>\n</html>";

		/// <summary>
		/// These settings are assigned only in the static constructor and only read afterwards, so
		/// one reused instance can serve all requests.
		/// </summary>
		static string DomainRoot;
		static string Host;
		static string HostName;
		static string UIVersion;

		static Store()
		{
			DomainRoot = ConfigurationManager.AppSettings["DomainRoot"];

			// Appends a separator when missing, so a root of "C:\data" becomes "C:\data\" and the
			// path built in ProcessRequest ends in "C:\data\apps\Configuration.xml"; a null or
			// empty root is left as is and triggers the error div.
			if(!String.IsNullOrEmpty(DomainRoot) && DomainRoot[DomainRoot.Length - 1] != Path.DirectorySeparatorChar)
				DomainRoot += Path.DirectorySeparatorChar;

			Host = ConfigurationManager.AppSettings["Host"];
			HostName = ConfigurationManager.AppSettings["HostName"];
			UIVersion = ConfigurationManager.AppSettings["UIVersion"];
			// Keeps only the text before the first pipe, so "2.1|beta" becomes "2.1"; a missing
			// setting becomes "" and the uiversion meta tag renders an empty content.
			if(UIVersion != null)
				UIVersion = UIVersion.Split('|')[0];
			else
				UIVersion = "";
		}


		#region IHttpHandler Members

		/// <summary>
		/// The handler keeps no per-request instance state, so ASP.NET may reuse one instance.
		/// </summary>
		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			var appContext = AppContext.Current;

			var placeHolder = new PlaceHolder();

			// Without a root the page still renders in full, with only the error message inside
			// the container.
			if (String.IsNullOrEmpty(DomainRoot))
			{
				var para = BuildDiv("error");
				para.Controls.Add(BuildDiv("message", Resources.AppDataPathConfigMissing));

				placeHolder.Controls.Add(para);
			}
			else
			{
				var configPath = DomainRoot + "apps" + Path.DirectorySeparatorChar + "Configuration.xml";

				// A missing file leaves the container empty and shows no message.
				if(File.Exists(configPath))
				{
					var xml = new XmlDocument();
					// With no resolver, loading does not fetch external resources such as DTDs
					// that the file references.
					xml.XmlResolver = null;
					xml.Load(configPath);

					// Each element child of a Store element under Configurations becomes one tile,
					// in document order.
					var nodes = xml.SelectNodes("//Configurations/Store/*");

					if(nodes != null)
						foreach(XmlNode node in nodes)
						{
							// BuildControl reads the title, description, href, version and icon
							// attributes through .Value, so an entry that lacks any of them
							// throws.
							if(node.Attributes != null)
							{
								var control = BuildControl(node);
								placeHolder.Controls.Add(control);
							}
						}
				}
			}

			appContext.Response.Write("<!doctype html>");
			appContext.Response.Write("<html>");
			appContext.Response.Write("<head>");

			appContext.Response.Write("<title>{0}</title>", Resources.TitleStore);

			appContext.Response.Write("<meta charset='UTF-8'>");
			appContext.Response.Write("<meta name='description' content='{0}'>", Resources.HeadMetaDescriptionText);
			appContext.Response.Write("<meta name='author' content='{0}'>", "Valranor, LLC.");
			appContext.Response.Write("<meta name='viewport' content='width=device-width,initial-scale=1'>");
			appContext.Response.Write("<link rel='shortcut icon' href='Images/icon-32.ico'>");
			appContext.Response.Write("<link rel='icon' type='image/x-icon' href='Images/icon-32.ico'>");

			// HostName is prefixed directly to the path, so it needs a trailing slash; without it
			// the request's scheme, host and port plus "/" are used.
			appContext.Response.Write("<link rel='shortcut icon' href='{0}Valranor.UIFramework.UI/Resources/Content/Image/favicon.svg'>", String.IsNullOrEmpty(HostName) ? appContext.Request.Url.GetLeftPart(UriPartial.Authority) + "/" : HostName);
			appContext.Response.Write("<meta name='appserver' content='{0}'>", Host);
			appContext.Response.Write("<meta name='uiversion' content='{0}'>", UIVersion);

			appContext.Response.Write("<meta name='theme-color' content='#EEEEEE'>");

			appContext.Response.Write("<style type='text/css'>");
			appContext.Response.Write("*, *:before, *:after { box-sizing: border-box; }");
			appContext.Response.Write("html { height: 100%; }");
			appContext.Response.Write("body { background: white; height: 100%; margin: 0; font: 10pt Arial, Helvetica, sans-serif; }");
			appContext.Response.Write("form { background: white; height: 100%; margin: 0; }");
			appContext.Response.Write("#divHead { padding: 6px 8px; background: #4C4C4C; color: #EEEEEE; display: grid; grid-template-columns: auto max-content; grid-template-rows: max-content; grid-template-areas: '.  divMenu'; height: 50px;}");
			appContext.Response.Write("#divHead img, #divHead span, ctrlAppIcon { height: 32px; line-height: 32px; align-self: center; justify-self: center; font-size: 13pt; border: none; vertical-align: middle; }");
			appContext.Response.Write("body div:first-child div span { margin-left: 6px;}");
			appContext.Response.Write("div#mainContainer { display: flex; justify-content: space-between; flex-wrap: wrap; align-content: flex-start; height: calc(100% - 50px); padding: 30px; vertical-align: top; }");
			appContext.Response.Write("#divMenu div { display: inline-block; }");
			appContext.Response.Write("#divMenu div a { color: #EEEEEE; margin: 0px 8px; border-right: solid 1px #999; padding-right: 8px; display: inline-block; }");
			appContext.Response.Write("#divMenu div a:last-child { border-right: none; }");
			appContext.Response.Write(".box { width: 30%; height: max-content; display: flex; background-color: rgba(255,255,255,0.5); border: solid 1px #999; border-radius: 5px; margin-bottom: 30px; }");
			appContext.Response.Write("a, a:active, a:hover { text-underline: none; color: black; max-width: 70px;}");
			appContext.Response.Write("div.box, div.box > img, div.box > div { display: block; align-self: center; vertical-align: middle; cursor: pointer; }");
			appContext.Response.Write("div.box > div { background: #4c4c4c; padding:10px; border-radius: 0px 5px 5px 0px; border: solid 1px #999; border-left: none; height: 100%; }");
			appContext.Response.Write("div.box > div > div, div.box > div > div:hover { font-size: 14pt; color: white; width: 100%; }");
			appContext.Response.Write("</style>");

			appContext.Response.Write("<script type='text/javascript' src='{0}'></script>", "Scripts/patterns-1.6.0.min.js");

			appContext.Response.Write(PageHeader, Resources.TitleStore);

			// Renders the tile tree to a string with tab indentation, so it can be written between
			// the header and footer strings already sent.
			using (StringWriter sw = new StringWriter())
			{
				var writer = new HtmlTextWriter(sw, "\t");
				placeHolder.RenderControl(writer);

				appContext.Response.Write(sw.ToString());

				writer.Close();
				sw.Close();
			}

			appContext.Response.Write(PageFooter);
		}

		#endregion

		#region "Tile Builders"

		/// <summary>
		/// Builds one tile in this order: a title, a description row, an optional StoreNote text,
		/// the link row, a version row and an icon; attribute values are set as InnerHtml, so any
		/// markup in them renders as HTML.
		/// </summary>
		private static HtmlGenericControl BuildControl(XmlNode node)
		{
			var mainDiv = BuildDiv("box");
			mainDiv.Controls.Add(BuildDiv("linkTitle", node.Attributes["title"].Value));

			var infoDiv = new HtmlGenericControl("div");
			infoDiv.Controls.Add(BuildSpan("label", "&nbsp;"));
			infoDiv.Controls.Add(BuildSpan("linkDescription", node.Attributes["description"].Value));

			mainDiv.Controls.Add(infoDiv);

			var note = node.SelectSingleNode("StoreNote");
			if(note != null)
			{
				mainDiv.Controls.Add(BuildDiv("storeNote", note.InnerText));
			}

			mainDiv.Controls.Add(BuildLink("tile", node.Attributes["href"].Value));

			var versionDiv = new HtmlGenericControl("div");
			versionDiv.Controls.Add(BuildSpan("label", "&nbsp;"));
			versionDiv.Controls.Add(BuildSpan("linkVersion", node.Attributes["version"].Value));

			mainDiv.Controls.Add(versionDiv);

			// The icon path is rooted at /apps/, so an icon value "crm/icon.png" yields
			// "/apps/crm/icon.png".
			var icon = String.Format("<img src='/apps/{0}' />", node.Attributes["icon"].Value);
			mainDiv.Controls.Add(BuildDiv("linkIcon", icon));

			return mainDiv;
		}
		private static HtmlGenericControl BuildDiv(string className)
		{
			var thisDiv = new HtmlGenericControl("div");
			thisDiv.Attributes.Add("class", className);

			return thisDiv;
		}
		/// <summary>
		/// Shows only the host part of the URL as the link text and opens it in a new tab; new Uri
		/// throws on a relative or malformed href, which aborts the whole page.
		/// </summary>
		private static HtmlGenericControl BuildLink(string className, string url)
		{
			var thisDiv = new HtmlGenericControl("div");
			thisDiv.Controls.Add(BuildSpan("label", "&nbsp;"));

			var link = new HtmlAnchor();
			link.Attributes.Add("class", className);
			link.HRef = url;
			link.Target = "_blank";
			link.InnerHtml = new Uri(url).Host;
			thisDiv.Controls.Add(link);

			return thisDiv;
		}
		/// <summary>
		/// Content is assigned as InnerHtml without encoding, which lets callers pass ready markup
		/// such as the img tag or &amp;nbsp;.
		/// </summary>
		private static HtmlGenericControl BuildDiv(string className, string content)
		{
			var thisDiv = new HtmlGenericControl("div");
			thisDiv.Attributes.Add("class", className);
			thisDiv.InnerHtml = content;

			return thisDiv;
		}
		/// <summary>
		/// Used with "&amp;nbsp;" to add a spacer label before each row value, giving every row in
		/// the tile the same layout.
		/// </summary>
		private static HtmlGenericControl BuildSpan(string className, string content)
		{
			var thisSpan = new HtmlGenericControl("span");
			thisSpan.Attributes.Add("class", className);
			thisSpan.InnerHtml = content;

			return thisSpan;
		}
		#endregion
	}
}

/*
 * Builds and writes an HTML data-entry page for the entity named in the query string. RenderForm
 * loads entity metadata, the list of forms and the chosen form's field records through AuthHelper,
 * then writes the page head, the output of checkSpecialEntities, the opening data div and the
 * field markup to the response. Each field record goes through fieldsToHtml, which writes the
 * label and input at once and returns a trailing fragment (value, required mark, hint, info box)
 * that RenderForm gathers into a trailer written later. A RenderState carries the shared request,
 * column names, preset data and writer, and fieldsToHtml overwrites that request's Input and
 * ActionName for its own service calls. The hint table and the per-entity lists from Form.ini are
 * built once by the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Caching;
using Valranor.Cloud.AppBase;
using AppContext = Valranor.Cloud.AppBase.AppContext;

namespace Valranor.Cloud.Web.Handlers
{
	/// <summary>
	/// Holds no instance fields; all per-request data lives in locals and a RenderState, so one
	/// instance can serve concurrent requests.
	/// </summary>
	public class Form : IHttpHandler
	{
		private const string CssAttachment = "Attachment/Form.css";
		private const string JsAttachment = "Attachment/Form.js";
		private const string WindowCss = "Attachment/Window.css";
		private const string WindowJs = "Attachment/Window.js";
		/// <summary>
		/// Query parameter naming the entity; also used as the parameter name of the
		/// ArgumentNullException thrown when it is missing.
		/// </summary>
		private const string EntityKey = "form";
		private const string FormPrefix = "<f$>.";
		/// <summary>
		/// Query parameter whose raw value is HTML-attribute encoded into data-preset and also
		/// parsed into per-field starting values.
		/// </summary>
		private const string PresetKey = "preset";
		private const string SaveHtml = "<button id='btnSave'><svg class='icon'><use href='Attachment/all-icons.svg#save'></use></svg></button>";
		private const string SaveNewHtml = "<button id='btnSNew'><svg class='icon'><use href='Attachment/all-icons.svg#save-and-new'></use></svg></button>";
		private const string SaveCloseHtml = "<button id='btnSClose'><svg class='icon'><use href='Attachment/all-icons.svg#save-and-close'></use></svg></button>";
		private const string CopyHtml = "<button id='btnCopy'><svg class='icon'><use href='Attachment/all-icons.svg#copy'></use></svg></button>";
		private const string PasteHtml = "<button id='btnPaste'><svg class='icon'><use href='Attachment/all-icons.svg#paste'></use></svg></button>";
		private const string PrintHtml = "<button id='btnPrint'><svg class='icon'><use href='Attachment/all-icons.svg#print'></use></svg></button>";
		private const string MessageHtml = "<span id='MessageLabel'></span>";
		/// <summary>
		/// Placeholders in order: entity name, form OID, record id, preset; data-modified always
		/// starts empty.
		/// </summary>
		private const string FormStartHtmlFormat = "<div id='divData' data-entity='{0}' data-form='{1}' data-rid='{2}' data-preset='{3}' data-modified=''>";
		private const string EntryBlockHtmlFormat = "<div data-field='{0}' class='field'>";
		private const string EntryLabelBlockStartHtmlFormat = "<div id='lr_{0}'>";
		private const string EntryLabelHtmlFormat = "<span id='lb_{0}' class='lb'>";
		private const string EntryValueBlockStartHtmlFormat = "<div id='er_{0}'>";
		private const string SingleLineEntryHtmlFormat = "<input id='el_{0}' class='el' type='text' onchange='Valranor.onModify(event);'/>";
		private const string MultiLineEntryHtmlFormat = "<input id='el_{0}' class='el' type='{1}' onchange='Valranor.onModify(event);'/>";
		private const string DateTimeEntryHtmlFormat = "<input id='el_{0}' class='el' type='{1}' data-datetime='{1}' onchange='Valranor.onModify(event);'/>";
		private const string TwoOptionsEntryHtmlFormat = "<input id='el_{0}' class='el' type='checkbox' onclick='Valranor.onModify(event);'/>";
		private const string NumericEntryHtmlFormat = "<input id='el_{0}' class='el' min='{1}' max='{2}' step='{3}' type='number' onchange='Valranor.onModify(event);'/>";
		private const string LookupEntryHtmlFormat = "<input id='tx_{0}' class='tx' data-lookup='{1}' type='text' onkeyup='Valranor.onLookupKeyUp(event);' onkeydown='Valranor.onLookupKeyDown(event);' onblur='Valranor.onLookupBlur(event);' onfocus='Valranor.onLookupFocus(event);' autocomplete='off'/><button value='+' tabindex='-1' class='tx-lu' id='txlu_{0}' onclick='Valranor.openLookupForm(\"{0}\");'><svg><use href='Attachment/all-icons.svg#lookup-add'></use></svg></button><button value='-' tabindex='-1' class='tx-sl' id='txsl_{0}' onclick='Valranor.openLookupSelect(\"{0}\");'><svg><use href='Attachment/all-icons.svg#lookup-select'></use></svg></button>";
		private const string LookupValueHtmlFormat = "<input id='el_{0}' data-lookup='{1}' type='text' onchange='Valranor.onModify(event);' style='display:none;'/>";
		private const string LookupDropdownHtmlFormat = "<div id='dd_{0}' class='lookupdd' style='display:none;' onclick='Valranor.onLookupClick(event);'></div>";
		private const string TextAreaEntryHtmlFormat = "<textarea id='el_{0}' class='el' rows='3' onchange='Valranor.onModify(event);'></textarea>";
		private const string ComboBoxEntryStartHtmlFormat = "<select id='el_{0}' class='el' onchange='Valranor.onModify(event);'>";
		private const string CaptchaBlockStartHtml = "<div data-field='$T$' class='field' id='divCaptcha'><div id='lr_$T$'><span id='lb_$T$' class='lb'>Captcha*</span></div><div id='er_$T$'>";
		private const string CaptchaEntryHtmlFormat = "<span id='spnCaptcha'><img id='{0}' src='Attachment/Draw.png?turing={0}&captcha=generate&size=140&height=28' /><button onclick='Valranor.refreshCaptcha(\"{0}\");' tabindex='-1'><svg class='icon'><use href='Attachment/all-icons.svg#refresh'></use></svg></button></span>";
		private const string CaptchaEntryEndHtml = "<input type='text' id='el_$T$' class='el' onchange='Valranor.onModify(event);'/></div></div>";
		private const string FooterHtmlFormat = "<span tabindex='0' id='spnFootprint' data-footprintHost='{0}' data-footprint='{1}' onfocus='Valranor.focusSave();'></span>";
		/// <summary>
		/// Data type names matched against each field record's type column by the switch in
		/// fieldsToHtml; a switch on string compares ordinally and case-sensitively.
		/// </summary>
		private const string EntryTypeSingleLine = "TypeSingleLine";
		private const string EntryTypeMultipleLine = "TypeMultipleLine";
		private const string EntryTypeOptionSet = "TypeOptionSet";
		private const string EntryTypeLookup = "TypeLookup";
		private const string EntryTypeFloatingNumber = "TypeFloatingNumber";
		private const string EntryTypeWholeNumber = "TypeWholeNumber";
		private const string EntryTypeDecimalNumber = "TypeDecimalNumber";
		private const string EntryTypeDateTime = "TypeDateTime";
		private const string EntryTypeCurrency = "TypeCurrency";
		private const string EntryTypeTwoOptions = "TypeTwoOptions";
		/// <summary>
		/// Maps a single-line field's hint key to the hint that is emitted instead; keys mapped to
		/// an empty string end up with no hint fragment, because fieldsToHtml skips empty hints.
		/// </summary>
		private static readonly Dictionary<string, string> CountryFlags;
		/// <summary>
		/// Entity name to the comma-separated items listed for it in Form.ini; entities with an
		/// entry get an extra block in the trailer.
		/// </summary>
		private static readonly Dictionary<string, string[]> EntitySpecial;
		/// <summary>
		/// Runs once per application domain, before the first use of the type; if Form.ini cannot
		/// be opened or holds a duplicate entity, the exception escapes here and later uses of Form
		/// fail with a TypeInitializationException.
		/// </summary>
		static Form()
		{
			CountryFlags = new Dictionary<string, string>
			{
				{Module.bh<string>(2506572204u), Module.bj<string>(3271067782u)},
				{Module.bk<string>(981928229u), Module.bl<string>(3567920285u)},
				{Module.bj<string>(3274140885u), Module.bk<string>(3900323314u)},
				{Module.bh<string>(1645548848u), Module.bh<string>(285645029u)},
				{Module.bi<string>(1613168047u), Module.bk<string>(3667198023u)},
				{Module.bj<string>(743994500u), Module.bh<string>(3248056020u)},
				{Module.bl<string>(253833795u), Module.bj<string>(1570904861u)},
				{Module.bh<string>(1443966766u), Module.bk<string>(4108383105u)},
				{Module.bh<string>(1546308276u), Module.bl<string>(1863517117u)},
				{Module.bk<string>(3112657139u), string.Empty},
				{Module.bj<string>(1352591721u), string.Empty},
				{Module.bh<string>(3121467934u), Module.bi<string>(817644286u)},
				{Module.bj<string>(211979200u), Module.bl<string>(2635592449u)}
			};
			// Form.ini is appended directly, so the attachment path must already end with a
			// directory separator.
			string path = File.AttachmentPath + "Form.ini";
			EntitySpecial = new Dictionary<string, string[]>();
			using (StreamReader reader = new StreamReader(path))
			{
				// ReadLine returns null at end of stream, which ends the loop.
				for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
				{
					if (line.Length > 0)
					{
						line = line.Replace("\r", "");
						int colon = line.IndexOf(':');
						// The colon must be neither the first nor the last character:
						// "Account:A,B" gives key "Account" and values ["A","B"], while ":A",
						// "Account:" and lines without a colon are ignored.
						if (colon > 0 && colon < line.Length - 1)
						{
							// Dictionary.Add throws on a key already present, so each entity name
							// may appear on only one line.
							EntitySpecial.Add(line.Substring(0, colon), line.Substring(colon + 1).Split(','));
						}
					}
				}
			}
		}

		/// <summary>
		/// True lets ASP.NET reuse one instance across requests, which is sound here because the
		/// class keeps no per-request fields.
		/// </summary>
		public bool IsReusable
		{
			get { return true; }
		}

		/// <summary>
		/// The HttpContext argument is not used; the request and response come from
		/// AppContext.Current.
		/// </summary>
		public void ProcessRequest(HttpContext context)
		{
			RenderForm(AppContext.Current);
		}

		/// <summary>
		/// Makes up to three AuthHelper loads (metadata, form list, chosen form) with a single
		/// ActionRequest whose ActionName and Input are changed between calls, then writes the
		/// whole page.
		/// </summary>
		private static void RenderForm(AppContext appContext)
		{
			NameValueCollection query = appContext.Request.QueryString;
			string entityName = query[EntityKey];
			// An empty or absent entity parameter stops the request before any output is written.
			if (string.IsNullOrEmpty(entityName)) throw new ArgumentNullException(EntityKey);

			// METADATA
			ActionServiceReference.Record input = new ActionServiceReference.Record { EntityName = entityName };
			// This request object is reused for the later List and Retrieve loads and, through
			// RenderState, for fieldsToHtml's option and lookup calls.
			ActionServiceReference.ActionRequest actionRequest = new ActionServiceReference.ActionRequest { ActionName = "Metadata", Input = input };
			ActionServiceReference.DataSheet result = AuthHelper.LoadDataSheet("RetrieveMetadataAttributeForms", entityName, appContext, actionRequest);
			// Row 1 of the metadata schema serves as a list of flags; membership tests on it here
			// and in the trailer pick which fragments are written.
			List<string> type = new List<string>(result.Schema[1]);
			// Without the IsVisibleInForms flag the page is rendered by AuthHelper.RenderPage from
			// that flag list and no form is built.
			if (!type.Contains("IsVisibleInForms"))
			{
				AuthHelper.RenderPage(appContext, type);
				return;
			}

			actionRequest.ActionName = "List";
			result = AuthHelper.LoadDataSheet("RetrieveFormMetadata", entityName, appContext, actionRequest);
			string[][] forms = result.Data;
			// ChooseOption returns the OID of the form to show; an empty result ends the request
			// with nothing written by this handler.
			string formOid = AuthHelper.ChooseOption("RetrieveFormMetadata", entityName, appContext, forms, string.Empty);
			if (string.IsNullOrEmpty(formOid)) return;

			// FORM
			input.Fields = new ActionServiceReference.Field[] { new ActionServiceReference.Field { Key = "RID", Value = formOid } };
			actionRequest.ActionName = "Retrieve";
			actionRequest.Input = input;
			// The cache key includes the form OID, so each form is loaded under its own key.
			result = AuthHelper.LoadDataSheet("RetrieveForm" + formOid, entityName, appContext, actionRequest);
			string[][] records = result.Data;
			string[][] schema = result.Schema;
			// Schema layout used below: row 0 names the cells of each field record, row 1 holds
			// form properties by index (1 title, 3 header, 4 script, 5 foot script, 7 print, 8
			// version), rows 2 and 3 are field id lists, row 4 the writables and row 5 at least
			// three page values.
			string[] columns = schema[0];
			string[] formSchema = schema[1];
			// Three substring replacements are applied to the title in order, so a later
			// replacement also sees the output of an earlier one.
			string title = new StringBuilder(formSchema[1]).Replace(Module.bl<string>(2907821517u), Module.bl<string>(2779142295u)).Replace(Module.bk<string>(3565600000u), Module.bh<string>(2578465262u)).Replace(Module.bi<string>(2314898990u), Module.bj<string>(3861472039u)).ToString();
			string headerHtml = formSchema[3];
			string scriptHtml = formSchema[4];
			string footScriptHtml = formSchema[5];
			string printHtml = formSchema[7];
			string version = formSchema[8];
			List<string> types = new List<string>(schema[2]);
			List<string> load = new List<string>(schema[3]);
			// An empty header falls back to the FormEntryHeight session value, or "36px" when that
			// is null.
			if (string.IsNullOrEmpty(headerHtml)) headerHtml = AuthHelper.ReadSessionData(appContext, "FormEntryHeight") ?? "36px";
			// Falls back to "36px"-style default "48px" only when the FormLabelHeight session
			// value is null; an empty string from the session is kept.
			string entryHeight = AuthHelper.ReadSessionData(appContext, "FormLabelHeight") ?? "48px";
			if (string.IsNullOrEmpty(scriptHtml)) scriptHtml = Module.bi<string>(2330917166u);
			string[] writables = schema[4];

			// RESPONSE
			IAppResponse response = appContext.Response;
			response.Write("<html><head>");
			response.Write(Module.bk<string>(2513543266u), title);
			response.Write(Module.bk<string>(251714926u));
			response.Write(Module.bk<string>(3649668314u), headerHtml);
			response.Write(Module.bk<string>(4174921710u), scriptHtml);
			response.Write(Module.bl<string>(1806612818u), entryHeight);
			response.Write(Module.bh<string>(641586046u), Module.bk<string>(1561962451u));
			// Each entry of schema row 4 is written through the same format, in order.
			foreach (string writable in writables)
			{
				response.Write(Module.bl<string>(2578688150u), writable);
			}
			response.Write(Module.bl<string>(2865233782u));
			// An empty or absent rid marks a new record, which the token step further down depends
			// on.
			string rid = query["rid"];
			// Writes the form picker and toolbar fragments before the data div opens.
			checkSpecialEntities(appContext, forms);
			string preset = query[PresetKey];
			// All four values are HTML-attribute encoded because they come from the query string
			// or the service.
			response.Write(FormStartHtmlFormat, new object[] { HttpUtility.HtmlAttributeEncode(entityName), HttpUtility.HtmlAttributeEncode(formOid), HttpUtility.HtmlAttributeEncode(rid), HttpUtility.HtmlAttributeEncode(preset) });
			// A null parse result becomes an empty dictionary so fieldsToHtml can call ContainsKey
			// without a null check.
			IDictionary<string, string> attributes = QueryStringParser.ParseQueryString(preset, false) ?? new Dictionary<string, string>();
			StringBuilder trailer = new StringBuilder();
			trailer.Append(Module.bl<string>(4066850532u));
			trailer.Append(type.Contains(Module.bl<string>(3552133644u)) ? Module.bh<string>(1628350818u) : Module.bj<string>(1361811030u));
			trailer.Append(Module.bl<string>(608298179u));
			trailer.Append(type.Contains(Module.bk<string>(567358589u)) ? Module.bi<string>(1763439836u) : Module.bk<string>(304731891u));
			trailer.Append(Module.bh<string>(511050352u));
			trailer.AppendFormat(Module.bh<string>(955235787u), printHtml);
			if (EntitySpecial.ContainsKey(entityName))
			{
				trailer.Append(Module.bi<string>(2538640354u));
				string[] specials = EntitySpecial[entityName];
				// Each special item is formatted in turn from the Form.ini list.
				for (int i = 0; i < specials.Length; i++)
				{
					trailer.AppendFormat(Module.bh<string>(4132902617u), specials[i]);
				}
				// Removes the last character the loop wrote; the length check keeps an empty list
				// from trimming the end of the fragment before it.
				if (specials.Length > 0)
				{
					trailer.Remove(trailer.Length - 1, 1);
				}
				trailer.Append(Module.bj<string>(3621524351u));
			}
			// PresetName comes from the request's Items; it may be null, which the cache keys
			// below turn into empty text.
			RenderState state = new RenderState
			{
				Request = actionRequest,
				EntityName = entityName,
				Attributes = attributes,
				RequiredFields = types,
				HiddenFields = load,
				Columns = columns,
				PresetName = appContext.Items[Module.bh<string>(501324203u)] as string
			};
			// When the form has a foot script it is written now, ahead of the field markup; in
			// both branches field markup goes to the response writer.
			if (!string.IsNullOrEmpty(footScriptHtml))
			{
				response.Write(footScriptHtml);
				state.Output = response.Output;
			}
			else
			{
				state.Output = response.Output;
			}
			// Preset content is cached in the application cache under "%name%", so PresetName
			// "abc" uses "%abc%" and a null name uses "%%"; the indexer stores it with no expiry,
			// and an empty cached value is resolved again.
			state.PresetContent = appContext.Cache[string.Concat('%', state.PresetName, '%')] as string;
			if (string.IsNullOrEmpty(state.PresetContent))
			{
				appContext.Cache[string.Concat('%', state.PresetName, '%')] = state.PresetContent = AuthHelper.ResolvePercent(appContext, state.PresetName);
			}
			trailer.Append(Module.bj<string>(184321273u));
			trailer.AppendFormat(Module.bi<string>(2633219909u), state.PresetContent.Replace(Module.bi<string>(1382390023u), Module.bk<string>(3128850825u)).Replace(Module.bl<string>(1773846489u), Module.bj<string>(2653251252u)));
			// Filled by fieldsToHtml with lookup key to the id or ids of multi-select lookup
			// fields sharing that key.
			Dictionary<string, string> lookups = new Dictionary<string, string>();
			// Field records are rendered in schema order; each call writes its markup immediately
			// and returns the fragment appended to the trailer.
			foreach (string[] record in records)
			{
				StringBuilder fieldsHtml = fieldsToHtml(state, appContext, record, lookups);
				trailer.Append(fieldsHtml);
			}
			// Only reached when fieldsToHtml added a lookup, which needs at least one record, so
			// records[0] exists here.
			foreach (KeyValuePair<string, string> lookup in lookups)
			{
				int keyColumn = records[0].Length - 1;
				string lookupId = null;
				// Finds the first record whose last cell equals the lookup key ignoring case and
				// takes its first cell: for lookups {"acct": "f1"} and a record ending in "ACCT"
				// with id "p1", the fragments below are written for "p1" with "f1".
				foreach (string[] record in records)
				{
					if (lookup.Key.Equals(record[keyColumn], StringComparison.OrdinalIgnoreCase))
					{
						lookupId = record[0];
						break;
					}
				}
				if (!string.IsNullOrEmpty(lookupId))
				{
					trailer.AppendFormat(Module.bi<string>(3276712716u), lookupId);
					trailer.AppendFormat(Module.bl<string>(1139994755u), lookupId, lookup.Value);
					trailer.AppendFormat(Module.bl<string>(2491126586u), lookupId, lookup.Value);
					trailer.Append(Module.bl<string>(3005843474u));
				}
			}
			// Only for new records: when the form version equals the expected constant, a fresh
			// GUID is cached under entity name, suffix and session id with a one-hour sliding
			// expiry and written into the page; otherwise any earlier token for that key is
			// removed.
			if (string.IsNullOrEmpty(rid))
			{
				if (Module.bh<string>(107886188u).Equals(version, StringComparison.Ordinal))
				{
					string token = Guid.NewGuid().ToString();
					appContext.Cache.Insert(entityName + Module.bi<string>(3404902097u) + actionRequest.SessionId, token, null, Cache.NoAbsoluteExpiration, new TimeSpan(1, 0, 0));
					response.Write(Module.bh<string>(579419137u));
					response.Write(Module.bi<string>(1807604652u), token);
					response.Write(Module.bk<string>(1524925253u));
				}
				else
				{
					appContext.Cache.Remove(entityName + Module.bi<string>(3404902097u) + actionRequest.SessionId);
				}
			}
			// Style content is cached under "@name@" the same way as the preset content under
			// "%name%".
			string css = appContext.Cache[string.Concat('@', state.PresetName, '@')] as string;
			if (string.IsNullOrEmpty(css))
			{
				appContext.Cache[string.Concat('@', state.PresetName, '@')] = css = AuthHelper.ResolveAt(appContext, state.PresetName);
			}
			// Uses the text after the last '/' of the resource URL plus ".js": "a/b/site" gives
			// "site.js", and a value with no '/' is used whole because LastIndexOf returns -1.
			string script = Properties.Resources.CompanyUrl.Substring(Properties.Resources.CompanyUrl.LastIndexOf('/') + 1) + ".js";
			response.Write(Module.bl<string>(3592335285u), script, css);
			response.Write(Module.bh<string>(2907058765u));
			// Schema row 5 must have at least three entries, written in order below between fixed
			// fragments.
			string[] values = schema[5];
			response.Write(Module.bj<string>(747190430u));
			response.Write(Module.bl<string>(2896807064u), Module.bi<string>(2942559312u));
			response.Write(Module.bk<string>(2342306754u));
			// The trailer (toolbar, per-field values, hints and lookup fragments) goes out after
			// the head script blocks and before the three page values.
			response.Write(trailer.ToString());
			response.Write(Module.bi<string>(3761924646u));
			response.Write(Module.bh<string>(3197308600u), Module.bi<string>(2695948803u));
			response.Write(Module.bj<string>(1623393266u));
			response.Write(values[0]);
			response.Write(Module.bh<string>(2694903864u));
			response.Write(Module.bi<string>(2589841830u), Module.bk<string>(80478414u));
			response.Write(Module.bj<string>(3384772593u));
			response.Write(values[1]);
			response.Write(Module.bh<string>(2694903864u));
			response.Write(Module.bi<string>(2589841830u), Module.bk<string>(2113617370u));
			response.Write(Module.bk<string>(1359674590u));
			response.Write(values[2]);
			response.Write(Module.bi<string>(3761924646u));
			response.Write(Module.bk<string>(912717578u));
			response.Write(Module.bh<string>(1348673802u));
			// Lets the page be cached privately, by the browser only, for five minutes.
			response.SetCacheControl(System.Web.HttpCacheability.Private, TimeSpan.FromMinutes(5));
		}

		/// <summary>
		/// Writes toolbar fragments chosen by a query parameter: when it is empty a full default
		/// set is written, including one option per form; "ALL" in any case writes nothing;
		/// otherwise a comma list picks individual fragments.
		/// </summary>
		private static void checkSpecialEntities(AppContext appContext, IEnumerable<string[]> forms)
		{
			string specialEntity = appContext.Request.QueryString[Module.bh<string>(357538087u)];
			IAppResponse response = appContext.Response;
			if (string.IsNullOrEmpty(specialEntity))
			{
				response.Write(Module.bl<string>(1443797105u));
				response.Write(Module.bj<string>(3858398936u));
				// Each form row gives its first cell as the option value and its second as its
				// text.
				foreach (string[] entry in forms)
				{
					response.Write(Module.bk<string>(346204996u), entry[0], entry[1]);
				}
				response.Write(Module.bj<string>(667166925u));
				response.Write(Module.bi<string>(254472023u));
				response.Write(Module.bj<string>(3661474690u));
				response.Write(Module.bi<string>(3528600720u));
				response.Write(Module.bk<string>(1423113311u));
				response.Write(Module.bl<string>(37870039u));
				response.Write(Module.bj<string>(27470193u));
				response.Write(Module.bk<string>(3406121267u));
				response.Write(Module.bi<string>(3956361251u));
				response.Write(Module.bj<string>(4048808495u));
				response.Write(Module.bl<string>(1756866801u));
				return;
			}
			// "ALL" returns before any output, so neither the opening nor the closing fragment is
			// written.
			if (specialEntity.Equals("ALL", StringComparison.OrdinalIgnoreCase)) return;
			response.Write(Module.bh<string>(2161627341u));
			// Items are not trimmed, so "A, B" yields " B", which does not match "B";
			// List.Contains compares exactly and case-sensitively.
			List<string> features = new List<string>(specialEntity.Replace("\r", string.Empty).Split(','));
			// The form option list is written only when its feature name is requested.
			if (features.Contains(Module.bh<string>(3521531160u)))
			{
				response.Write(Module.bl<string>(3116626991u));
				foreach (string[] entry in forms)
				{
					response.Write(Module.bj<string>(1531077349u), entry[0], entry[1]);
				}
				response.Write(Module.bh<string>(2889437400u));
			}
			response.Write(Module.bj<string>(301222014u));
			if (features.Contains(Module.bj<string>(1472442738u)))
			{
				response.Write(Module.bl<string>(3866673417u));
			}
			if (features.Contains(Module.bl<string>(2885792611u)))
			{
				response.Write(Module.bi<string>(3528600720u));
			}
			if (features.Contains(Module.bl<string>(2757113389u)))
			{
				response.Write(Module.bk<string>(1423113311u));
			}
			if (features.Contains(Module.bh<string>(1624403210u)))
			{
				response.Write(Module.bk<string>(2964936185u));
			}
			if (features.Contains(Module.bi<string>(632003506u)))
			{
				response.Write(Module.bh<string>(452407716u));
			}
			if (features.Contains(Module.bk<string>(1305107683u)))
			{
				response.Write(Module.bj<string>(1739925526u));
			}
			// The same closing fragment is written after the feature block and again after the
			// final fragment.
			response.Write(Module.bl<string>(1756866801u));
			response.Write(Module.bh<string>(708684826u));
			response.Write(Module.bl<string>(1756866801u));
		}

		/// <summary>
		/// Cells are read by column name through contains; a record without a data type cell
		/// returns an empty builder and writes nothing. Otherwise it writes the label block and the
		/// type-specific input to state.Output and returns the value, required, hint, info and
		/// hidden-flag fragments for the trailer.
		/// </summary>
		private static StringBuilder fieldsToHtml(RenderState state, AppContext context, string[] record, IDictionary<string, string> lookups)
		{
			string[] entryPositions = state.Columns;
			string dataType = contains(record, entryPositions, Module.bl<string>(4236924442u));
			StringBuilder entryBuilder = new StringBuilder();
			// Only null stops rendering; an empty type string still writes the label and falls to
			// the switch's default.
			if (dataType == null) return entryBuilder;
			string idValue = contains(record, entryPositions, Module.bi<string>(4278987237u));
			string label = contains(record, entryPositions, Module.bk<string>(591088066u));
			// For one data type the preset content is put into the label, followed by a closing
			// ')'.
			if (Module.bk<string>(4092189419u).Equals(dataType, StringComparison.Ordinal))
			{
				label = string.Concat(new object[] { label, Module.bk<string>(3338246639u), state.PresetContent, ')' });
			}
			label = new StringBuilder(label).Replace(Module.bj<string>(3560185118u), Module.bh<string>(1676420635u)).Replace(Module.bl<string>(2714802684u), Module.bh<string>(2578465262u)).Replace(Module.bk<string>(1168022404u), Module.bi<string>(820190188u)).ToString();
			string requiredText = contains(record, entryPositions, Module.bk<string>(1567734381u));
			// bool.Parse accepts only "true" or "false" (case-insensitive, surrounding spaces
			// allowed); any other non-empty text throws FormatException.
			bool isRequired = !string.IsNullOrEmpty(requiredText) && bool.Parse(requiredText);
			string requiredMark = Module.bk<string>(813791601u);
			if (isRequired)
			{
				// When the record gives its own mark it is wrapped in fixed prefix and suffix
				// text; otherwise the default mark is kept.
				requiredMark = contains(record, entryPositions, Module.bl<string>(778372089u));
				requiredMark = string.IsNullOrEmpty(requiredMark) ? Module.bk<string>(813791601u) : Module.bi<string>(3444576155u) + requiredMark + Module.bk<string>(2637534743u);
			}
			TextWriter output = state.Output;
			output.Write(Module.bj<string>(36689502u), idValue);
			output.Write(Module.bh<string>(3698443331u), idValue);
			output.Write(Module.bh<string>(1207565289u), idValue);
			// Required labels get '*' or '`' appended depending on whether requiredMark equals a
			// fixed constant.
			output.Write(isRequired ? label + (requiredMark == Module.bi<string>(4264913917u) ? '*' : '`') : label);
			output.Write(Module.bi<string>(4226813333u));
			output.Write(Module.bi<string>(3956361251u));
			output.Write(Module.bl<string>(3867866464u), idValue);
			string hint = null;
			// Each case writes the input markup and may set hint, which is emitted later only when
			// non-empty.
			switch (dataType)
			{
				case EntryTypeSingleLine:
					hint = contains(record, entryPositions, Module.bh<string>(804401125u));
					// A hint key not in CountryFlags still gets the plain input, and its raw text
					// stays as the hint; an empty key gives the plain input and no hint.
					if (string.IsNullOrEmpty(hint) || !CountryFlags.ContainsKey(hint))
					{
						output.Write(Module.bj<string>(3163386350u), idValue);
						break;
					}
					output.Write(Module.bh<string>(2393234540u), idValue, hint);
					// A known key writes the variant input with the key, then swaps in the mapped
					// hint, which may be empty.
					hint = CountryFlags[hint];
					break;
				case EntryTypeCurrency:
				{
					string minimum = contains(record, entryPositions, Module.bi<string>(1142029437u));
					string maximum = contains(record, entryPositions, Module.bj<string>(2585397332u));
					hint = Module.bl<string>(2249554783u);
					// Currency uses the shared numeric template with a fixed step value.
					output.Write(Module.bi<string>(3753128821u), new object[] { idValue, minimum, maximum, Module.bl<string>(2719574872u) });
					break;
				}
				case EntryTypeDecimalNumber:
				case EntryTypeWholeNumber:
				case EntryTypeFloatingNumber:
				{
					string minimum = contains(record, entryPositions, Module.bl<string>(1261515695u));
					string maximum = contains(record, entryPositions, Module.bj<string>(2585397332u));
					string precision = contains(record, entryPositions, Module.bi<string>(1792558904u));
					// The hint is the precision cell between a fixed prefix and suffix; a missing
					// precision leaves just the two.
					hint = Module.bj<string>(82786047u) + precision + Module.bl<string>(956797328u);
					output.Write(Module.bi<string>(3753128821u), new object[] { idValue, minimum, maximum, Module.bh<string>(339916722u) });
					break;
				}
				case EntryTypeDateTime:
				{
					string format = contains(record, entryPositions, Module.bh<string>(2372935572u));
					// An empty format falls back to a default; others are lower-cased before
					// comparing, so the three ordinal checks below match regardless of the stored
					// case.
					format = string.IsNullOrEmpty(format) ? Module.bj<string>(427219237u) : format.ToLower();
					if (format.Equals(Module.bk<string>(981928229u), StringComparison.Ordinal))
						hint = Module.bk<string>(981928229u);
					else if (format.Equals(Module.bh<string>(729830464u), StringComparison.Ordinal))
						hint = Module.bi<string>(1500024414u);
					else if (format.Equals(Module.bh<string>(1645548848u), StringComparison.Ordinal))
						hint = Module.bk<string>(1011429636u);
					// A format matching none of the three checks leaves hint null, so no hint is
					// emitted.
					output.Write(Module.bl<string>(442080440u), idValue, format);
					break;
				}
				case EntryTypeMultipleLine:
					hint = contains(record, entryPositions, Module.bk<string>(644105031u));
					output.Write(Module.bk<string>(1148728834u), idValue);
					break;
				case EntryTypeOptionSet:
				{
					output.Write(Module.bk<string>(34783321u), idValue);
					// Every select starts with an option that has empty value and text.
					output.Write(Module.bh<string>(1515859824u), string.Empty, string.Empty);
					string optionSet = contains(record, entryPositions, Module.bi<string>(3571006371u));
					// Without an option set name the select is closed at once and holds only the
					// blank option.
					if (string.IsNullOrEmpty(optionSet))
					{
						output.Write(Module.bh<string>(2889437400u));
						break;
					}
					// Options are cached per preset and option set, e.g. preset "p" and set "s"
					// give "!p!s".
					string cacheKey = string.Concat(new object[] { '!', state.PresetName, '!', optionSet });
					string[][] options = context.Cache[cacheKey] as string[][];
					StringBuilder optionText = new StringBuilder();
					// The options are fetched again when the cache is empty or a cookie named
					// after the preset plus a suffix is present.
					if (options == null || context.Request.Cookies[state.PresetName + Module.bj<string>(3237140822u)] != null)
					{
						// Overwrites the shared request's Input and ActionName; any later call
						// made with state.Request must set both again.
						state.Request.Input = new ActionServiceReference.Record
						{
							EntityName = Module.bh<string>(623541346u),
							Fields = new ActionServiceReference.Field[] { new ActionServiceReference.Field { Key = Module.bj<string>(657701962u), Value = optionSet } }
						};
						state.Request.ActionName = Module.bj<string>(2093455198u);
						ActionServiceReference.ActionResponse optionResponse = AuthHelper.PerformRequest(state.Request);
						ActionServiceReference.DataSheet sheet = optionResponse.Output as ActionServiceReference.DataSheet;
						if (sheet != null)
						{
							options = sheet.Data;
							// Only successful results are cached, for one hour after last use.
							context.Cache.Insert(cacheKey, options, null, Cache.NoAbsoluteExpiration, new TimeSpan(1, 0, 0));
						}
						else
						{
							// Without a data sheet the list becomes one option with empty value
							// showing the error message after three replacements; it is not
							// cached, so the next request tries again.
							options = new string[][] { new string[] { "", optionText.Append(optionResponse.ErrorMessage).Replace(Module.bh<string>(3938369081u), Module.bl<string>(2779142295u)).Replace(Module.bh<string>(545446412u), Module.bk<string>(1795087742u)).Replace(Module.bk<string>(1168022404u), Module.bk<string>(3692477442u)).ToString() } };
						}
					}
					foreach (string[] option in options)
					{
						// The option text builder is cleared for each option and three
						// replacements are applied to option[1].
						output.Write(Module.bk<string>(346204996u), option[0], optionText.Clear().Append(option[1]).Replace(Module.bi<string>(3867059191u), Module.bj<string>(3274263712u)).Replace(Module.bh<string>(545446412u), Module.bi<string>(783062032u)).Replace(Module.bh<string>(2147953584u), Module.bl<string>(92665274u)));
					}
					output.Write(Module.bl<string>(2297191736u));
					break;
				}
				case EntryTypeLookup:
				{
					string multiple = contains(record, entryPositions, Module.bk<string>(1839232893u));
					// Multi-select lookups only register their key here; the fragments tying them
					// to a record are added by RenderForm after all fields are rendered.
					if (!string.IsNullOrEmpty(multiple) && bool.Parse(multiple))
					{
						string lookupKey = contains(record, entryPositions, Module.bl<string>(3354342623u));
						if (string.IsNullOrEmpty(lookupKey))
						{
							output.Write(Module.bi<string>(25638855u), idValue);
							break;
						}
						output.Write(Module.bj<string>(1484735150u), idValue, string.Empty);
						output.Write(Module.bj<string>(2997315961u), idValue, string.Empty);
						output.Write(Module.bh<string>(1293132104u), idValue);
						// Fields sharing a key are joined: f1 then f2 under key K give lookups[K]
						// = "f1" + separator + "f2".
						if (lookups.ContainsKey(lookupKey))
							lookups[lookupKey] = lookups[lookupKey] + Module.bj<string>(1291006834u) + idValue;
						else
							lookups.Add(lookupKey, idValue);
						break;
					}
					string lookupEntity = contains(record, entryPositions, Module.bh<string>(4255543095u));
					string lookupValue = contains(record, entryPositions, Module.bj<string>(1580001343u));
					// With neither a lookup entity nor a value the field gets a plain text input
					// and no request is made.
					if (string.IsNullOrEmpty(lookupEntity) && string.IsNullOrEmpty(lookupValue))
					{
						output.Write(Module.bj<string>(3163386350u), idValue);
						break;
					}
					state.Request.Input = new ActionServiceReference.Record
					{
						EntityName = state.EntityName,
						Fields = new ActionServiceReference.Field[]
						{
							new ActionServiceReference.Field { Key = Module.bl<string>(2723154013u), Value = Module.bk<string>(3453366302u) },
							new ActionServiceReference.Field { Key = Module.bi<string>(3322636697u), Value = lookupEntity },
							new ActionServiceReference.Field { Key = Module.bk<string>(4207309082u), Value = lookupValue }
						}
					};
					// Like the option set case, this reuses and overwrites the shared request.
					state.Request.ActionName = Module.bi<string>(510850785u);
					ActionServiceReference.ActionResponse lookupResponse = AuthHelper.PerformRequest(state.Request);
					ActionServiceReference.DataSheet sheet = lookupResponse.Output as ActionServiceReference.DataSheet;
					string[][] data = sheet == null ? null : sheet.Data;
					// No data sheet or an empty one writes a fallback element for the field.
					if (data == null || data.Length == 0)
					{
						output.Write(Module.bh<string>(575471529u), idValue);
						break;
					}
					// The display text is the fifth cell of the first returned row, so that row
					// must have at least five cells.
					string lookupText = data[0][4];
					output.Write(Module.bj<string>(1484735150u), idValue, lookupText);
					output.Write(Module.bh<string>(3527733036u), idValue, lookupText);
					output.Write(Module.bk<string>(768096508u), idValue);
					break;
				}
				case EntryTypeTwoOptions:
					output.Write(Module.bi<string>(503814125u), idValue);
					break;
				// Unknown types write no input, but the label block and the trailer fragments are
				// still produced.
				default:
					break;
			}
			output.Write(Module.bl<string>(1756866801u));
			output.Write(Module.bj<string>(2865418186u));
			// A preset value for the field id takes priority over the record's own value: preset
			// "x=5" gives field x the value 5.
			string value = state.Attributes.ContainsKey(idValue) ? state.Attributes[idValue] : contains(record, entryPositions, Module.bh<string>(3825031417u));
			if (string.IsNullOrEmpty(value))
			{
				entryBuilder.AppendFormat(Module.bh<string>(3596101821u), idValue);
			}
			else
			{
				// Two replacements are applied to the value before it is formatted into the
				// fragment.
				entryBuilder.AppendFormat(Module.bj<string>(3252506337u), idValue, value.Replace(Module.bj<string>(3511015470u), Module.bk<string>(3128850825u)).Replace(Module.bk<string>(2637534743u), Module.bi<string>(1949867353u)));
			}
			if (isRequired)
			{
				entryBuilder.AppendFormat(Module.bl<string>(3291196059u), idValue, requiredMark);
			}
			if (!string.IsNullOrEmpty(hint))
			{
				// The hint has two replacements applied before it is formatted.
				entryBuilder.AppendFormat(Module.bj<string>(3544573949u), idValue, hint.Replace(Module.bk<string>(604395787u), Module.bh<string>(3467259467u)).Replace(Module.bj<string>(2939172658u), Module.bk<string>(867022485u)));
			}
			string infoBox = contains(record, entryPositions, "INFOBOX");
			if (!string.IsNullOrEmpty(infoBox))
			{
				// Only the first line of the info text is shown: "Note\r\nmore" gives "Note"; '<'
				// and '>' are escaped so the text is not read as markup.
				int contentExpression = infoBox.IndexOfAny(new char[] { '\r', '\n' });
				string content = contentExpression < 0 ? infoBox : infoBox.Substring(0, contentExpression);
				entryBuilder.AppendFormat("<pre id='in_{0}' class='info har'>{1}</pre>", idValue, content.Replace("<", "&lt;").Replace(">", "&gt;"));
			}
			// Ids in the first field list get a hidden unchecked rm_ checkbox, ids in the second a
			// hidden checked rr_ checkbox; one id can get both.
			if (state.RequiredFields.Contains(idValue)){entryBuilder.AppendFormat("<input id='rm_{0}' type='checkbox' hidden='hidden'/>", idValue);}
			if (state.HiddenFields.Contains(idValue)){entryBuilder.AppendFormat("<input id='rr_{0}' type='checkbox' hidden='hidden' checked='checked'/>", idValue);}
			return entryBuilder;
		}

		/// <summary>
		/// Returns the cell of source at the first index where subset has exactly text (ordinal):
		/// for subset ["ID","Label"], source ["f1","Name"] and text "Label" the result is "Name".
		/// Returns null when no name matches, and throws IndexOutOfRangeException if source is
		/// shorter than the matching index.
		/// </summary>
		static string contains(string[] source, string[] subset, string text)
		{
			for (int i = 0; i < subset.Length; i++)
			{
				if (subset[i].Equals(text, StringComparison.Ordinal))
				{
					return source[i];
				}
			}
			return null;
		}

		/// <summary>
		/// Created once per request in RenderForm and passed to each fieldsToHtml call; Request is
		/// shared and changed by those calls, and Attributes is never null.
		/// </summary>
		private class RenderState
		{
			public ActionServiceReference.ActionRequest Request { get; set; }
			public string EntityName { get; set; }
			public IDictionary<string, string> Attributes { get; set; }
			public IList<string> RequiredFields { get; set; }
			public IList<string> HiddenFields { get; set; }
			public string[] Columns { get; set; }
			public string PresetName { get; set; }
			public string PresetContent { get; set; }
			/// <summary>
			/// The response writer; field markup written here appears before the trailer, which is
			/// written later.
			/// </summary>
			public TextWriter Output { get; set; }
		}
	}
}

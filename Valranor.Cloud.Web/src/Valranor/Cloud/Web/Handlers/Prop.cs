/*
 * Serves an HTML property page for the entity named in the "prop" query string. ProcessRequest
 * hands off to CreateContent, which first asks the action service for the entity's field schema;
 * an entity without an ID field goes to AuthHelper.RenderPage instead. When a GUID field exists,
 * the record's settings and its template fields are loaded and flattened by MergeMetaSettings into
 * name/type pairs; otherwise a small fixed template is used. Those pairs, the chosen property and
 * the query-string options then drive the page markup, an inline script of field types, and one
 * placeholder div per field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Valranor.Cloud.AppBase;
using AppContext = Valranor.Cloud.AppBase.AppContext;

namespace Valranor.Cloud.Web.Handlers
{
    public class Prop : IHttpHandler
    {
        #region Constants
        /// <summary>
        /// Stylesheet and script paths, query-string keys and markup fragments used while writing
        /// the page; nz and oa are only fallbacks when the session holds no path.
        /// </summary>
        const string nx = "Attachment/Prop.css";
        const string ny = "Attachment/Prop.js";
        const string nz = "Attachment/Window.css";
        const string oa = "Attachment/Window.js";
        const string ob = "prop";
        const string oc = "mode";
        const string od = "<div id='divData' data-entity='{0}' data-prop='{1}' data-rid='{2}' data-mode='{3}'>";
        const string oe = "<iframe id='iframeView' src='about:blank' frameBorder='0'></iframe>";
        const string of = "<optgroup label='{0}'>";
        const string og = "</optgroup>";
        #endregion

        /// <summary>
        /// ASP.NET may reuse one instance across requests; the class has no instance fields, only
        /// constants and static methods.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The HttpContext argument is not used; all request and response access goes through
        /// AppContext.Current.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            CreateContent(AppContext.Current);
        }

        static void CreateContent(AppContext context)
        {
            // The entity name is read from the "prop" key (ob), and a missing or empty value stops
            // the request with an exception.
            string entity = context.Request.QueryString[ob];
            if (string.IsNullOrEmpty(entity))
                throw new ArgumentNullException(ob);

            // The same record and request objects are mutated and resent for each later service
            // call, so their current field values carry over from step to step.
            Valranor.Cloud.Web.ActionServiceReference.Record record = new Valranor.Cloud.Web.ActionServiceReference.Record()
            {
                EntityName = entity
            };
            Valranor.Cloud.Web.ActionServiceReference.ActionRequest ar = new Valranor.Cloud.Web.ActionServiceReference.ActionRequest()
            {
                ActionName = "RecordMetadataGetFields",
                Input = record
            };

            Valranor.Cloud.Web.ActionServiceReference.DataSheet ds = AuthHelper.LoadDataSheet("Meta Data", entity, context, ar);
            // Row 1 of the returned schema is used as the list of the entity's column names.
            List<string> schema = new List<string>(ds.Schema[1]);
            if (!schema.Contains(SystemKey.IDField))
            {
                AuthHelper.RenderPage(context, schema);
                return;
            }

            bool bE = schema.Contains(SystemKey.GUIDField);
            bool bF = schema.Contains(SystemKey.NameField);
            bool bG = schema.Contains(SystemKey.CategoryField);
            string sA = null;
            string[][] metaSettings;
            string[][] fields;
            string[][] metaValues;
            if (bE)
            {
                // The first RecordGet asks for the ID field with the InternalFields value; its
                // rows become metaSettings.
                record.Fields = new Valranor.Cloud.Web.ActionServiceReference.Field[]{
                    new Valranor.Cloud.Web.ActionServiceReference.Field() {
                        Key = SystemKey.IDField,
                        Value = SystemKey.InternalFields
                    }
                };
                ar.ActionName = "RecordGet";
                ds = AuthHelper.LoadDataSheet("Record", entity, context, ar);
                metaSettings = ds.Data;
                // sA holds the first name in schema row 1 of the Record sheet and is later placed
                // into dialog query strings.
                sA = ds.Schema[1][0];
                // Only the value of the same Field object changes, so the second RecordGet asks
                // for the Template rows with an otherwise identical request.
                record.Fields[0].Value = SystemKey.Template;
                ds = AuthHelper.LoadDataSheet("All Template", entity, context, ar);
                fields = ds.Data;
                metaValues = MergeMetaSettings(metaSettings, fields, bF, bG);
            }
            else
            {
                // Empty arrays make every later loop over settings or fields skip, so only the
                // fixed template below reaches the page.
                metaSettings = new string[0][];
                fields = new string[0][];
                List<string[]> template;
                template = new List<string[]>();
                template.Add(new string[] { SystemKey.TemplateCategoryField, SystemKey.AutoField });
                if (bF)
                    template.Add(new string[] { SystemKey.NameField, SystemKey.RequiredField });
                if (bG)
                    template.Add(new string[] { SystemKey.CategoryField, SystemKey.RequiredField });
                metaValues = template.ToArray();
            }

            string mode = context.Request.QueryString[oc];
            string prop = AuthHelper.ChooseOption("AttachmentSave", entity, context, metaValues, mode);
            // Session values override the default window stylesheet and script when present.
            string css1 = AuthHelper.ReadSessionData(context, App.CssPath) ?? nz;
            string script = AuthHelper.ReadSessionData(context, "ScriptPath") ?? oa;
            string title = "Property";
            string rid = context.Request.QueryString["rid"];
            string root = context.Request.QueryString["root"];
            // Only a root of "MAIN", in any letter case, makes the page editable and adds the
            // toolbar script and status title.
            bool isEditable = !string.IsNullOrEmpty(root) && ("MAIN".Equals(root.ToUpperInvariant()));
            if (isEditable)
            {
                // The record's fields are replaced by an action name built from the entity and the
                // record id under the key entity + SystemKey.Function.
                record.Fields = new Valranor.Cloud.Web.ActionServiceReference.Field[] {
                    new Valranor.Cloud.Web.ActionServiceReference.Field() {
                        Key = "action",
                        Value = "META" + entity + "instance"
                    },
                    new Valranor.Cloud.Web.ActionServiceReference.Field() {
                        Key = entity + SystemKey.Function,
                        Value = rid
                    }
                };
                ar.ActionName = "RecordMetadataGetAction";
                Valranor.Cloud.Web.ActionServiceReference.ActionResponse ar2 = AuthHelper.PerformRequest(ar);
                Valranor.Cloud.Web.ActionServiceReference.Record outr = ar2.Output as Valranor.Cloud.Web.ActionServiceReference.Record;

                // A null output or an empty field list leaves the title as plain "Property".
                if (outr != null && outr.Fields.Length > 0)
                {
                    // The first output value has three suffix or marker substitutions applied,
                    // then gets the "Property: " prefix.
                    title = new StringBuilder(Convert.ToString(outr.Fields[0].Value))
                        .Replace(SystemKey.RecordField, SystemKey.FormField)
                        .Replace(SystemKey.CategorySuffix, SystemKey.PropertySuffix)
                        .Replace(SystemKey.QuerySuffix, SystemKey.FormSuffix)
                        .Insert(0, "Property: ").ToString();
                }
            }

            context.Response.SetCacheControl(HttpCacheability.NoCache, TimeSpan.Zero);
            context.Response.Write("<!DOCTYPE html><html xmlns='http://www.w3.org/1999/xhtml'><head>");
            context.Response.Write("<title>{0}</title>", title);
            context.Response.Write("<meta charset='utf-8' />");
            context.Response.Write("<link href='{0}' rel='Stylesheet' />", css1);
            context.Response.Write("<link href='{0}' rel='Stylesheet' />", nx);
            context.Response.Write("<script src='{0}'></script>", script);
            context.Response.Write("<script src='{0}'></script>", ny);
            if (isEditable)
            {
                context.Response.Write("<script src='Attachment/Toolbar.js'></script></head><body>");
            }
            else
            {
                context.Response.Write("</head><body>");
            }

            string view = context.Request.QueryString["view"];
            StringBuilder html = new StringBuilder();

            // An empty view or the edit mode writes the full script of field types plus a div for
            // every setting and template field; any other view writes only the div of the chosen
            // property.
            if (string.IsNullOrEmpty(view)
                || view.Equals(RenderMode.EditMode, StringComparison.OrdinalIgnoreCase))
            {
                context.Response.Write("<div id='divScripts'>");
                context.Response.Write("<script>var fieldTypes={};");
                context.Response.Write("fieldTypes['{0}']='{1}';", SystemKey.TemplateCategoryField, SystemKey.AutoField);
                if (metaSettings.Length > 0)
                {
                    // Doubled braces in the format text emit a literal {} so the script declares
                    // an empty object.
                    context.Response.Write("var {0}={{}};", "queryDialogs");
                    for (int i = 0; i < metaSettings.Length; i++)
                    {
                        // metaValues row 0 is a header, so setting i pairs with row i + 1; with
                        // two settings, rows 1 and 2 are used.
                        string[] meta = metaValues[i + 1];
                        context.Response.Write("fieldTypes['{0}']='{1}';", meta[0], meta[1]);
                        meta = metaSettings[i];
                        // With placeholder values meta[6]="a", rid="5", meta[8]="b" and sA="c",
                        // the dialog becomes "b=c&a=5"; without meta[8] it stays "a=5".
                        string dialog = meta[6] + "=" + rid;
                        if (!string.IsNullOrEmpty(meta[8]))
                        {
                            dialog = meta[8] + "=" + sA + "&" + dialog;
                        }
                        html.AppendFormat("<div data-field='{0}' data-read='{1}' data-dialog='{2}'></div>", meta[1], meta[4], HttpUtility.HtmlAttributeEncode(dialog));
                    }
                    context.Response.Write("\n");
                }

                if (fields.Length > 0)
                {
                    // Template fields follow the header and the settings in metaValues, so field i
                    // sits at row 1 + settings count + i.
                    int metaCount = 1 + metaSettings.Length;
                    context.Response.Write("var {0}={{}};", "ignoreFields");
                    for (int i = 0; i < fields.Length; i++)
                    {
                        string[] meta = metaValues[i + metaCount];
                        context.Response.Write("fieldTypes['{0}']='{1}';", meta[0], meta[1]);
                        meta = fields[i];
                        // Template rows keep the read flag in column 7 and the dialog key in
                        // column 8, unlike settings rows, which use columns 4 and 6.
                        html.AppendFormat("<div data-field='{0}' data-read='{1}' data-dialog='{2}'></div>", meta[1], meta[7], HttpUtility.HtmlAttributeEncode(meta[8] + "=" + rid));
                    }
                    context.Response.Write("\n");
                }
                // Name and category get a default string type in a separate defaultFields object.
                if (bF || bG)
                {
                    context.Response.Write("var {0}={{}};", "defaultFields");

                    if (bF)
                    {
                        context.Response.Write("defaultFields['{0}']='{1}';", SystemKey.NameField, SystemKey.DataTypeString);
                    }

                    if (bG)
                    {
                        context.Response.Write("defaultFields['{0}']='{1}';", SystemKey.CategoryField, SystemKey.DataTypeString);
                    }

                    context.Response.Write("\n");
                }
                context.Response.Write("</script>");
                context.Response.Write("</div>");
            }
            else if (prop.IndexOf('.') != 0)
            {
                foreach (string[] ff in metaSettings)
                {
                    if (ff[1].Equals(prop, StringComparison.OrdinalIgnoreCase))
                    {
                        html.AppendFormat("<div data-field='{0}' data-dialog='{1}' data-read='{2}'></div>", ff[1], ff[6], ff[4]);
                        break;
                    }
                }
                // Template fields are searched only when no settings row matched the chosen
                // property.
                if (html.Length == 0)
                {
                    foreach (string[] ff in fields)
                    {
                        if (ff[1].Equals(prop, StringComparison.OrdinalIgnoreCase))
                        {
                            html.AppendFormat("<div data-field='{0}' data-dialog='{1}' data-read='{2}'></div>", ff[1], ff[8], ff[7]);
                            break;
                        }
                    }
                }
            }
            // The data div carries entity, property, record id and mode as encoded attributes for
            // the client script.
            context.Response.Write(od, new object[] {
                HttpUtility.HtmlAttributeEncode(entity),
                HttpUtility.HtmlAttributeEncode(prop),
                HttpUtility.HtmlAttributeEncode(rid),
                HttpUtility.HtmlAttributeEncode(mode) });
            context.Response.Write("<div id='divMenu'></div>");
            context.Response.Write("<div id='divForm' class='main-panel'>");
            if (isEditable)
            {
                context.Response.Write("<div id='divStatus'>");
                context.Response.Write("<p class='map-prefix-alpha'>");
                context.Response.Write(title);
                context.Response.Write("</p>");
                context.Response.Write("</div>");
            }
            string back = context.Request.QueryString["back"];
            if (!string.IsNullOrEmpty(back))
            {
                context.Response.Write("<div id='divNav'>");
                context.Response.Write("<div id='divHeader'></div>");
                context.Response.Write("<span class='separator'></span>");
                // Quotes in the back link are percent-encoded so they cannot end the single-quoted
                // href attribute.
                context.Response.Write("<a id='lnkBack' href='{0}'></a></div>", back.Replace("'", "%27").Replace("\"", "%22"));
            }
            else
            {
                context.Response.Write("<div id='divHeader'></div>");
            }
            context.Response.Write("<div id='divView' data-title='{0}'>", "Property");
            context.Response.Write(oe);
            context.Response.Write(html.ToString());
            // Closes divView, divForm and the divData opened by the od format.
            context.Response.Write("</div></div></div>");
            context.Response.Write("</body>");
            context.Response.Write("</html>");
        }

        /// <summary>
        /// Builds name/type rows: a header row, one row per setting, one per template field, then
        /// optional name and category rows. With 2 settings, 3 fields and both flags: metaCount is
        /// 3, l is 6, k is 8, and rows 6 and 7 hold name and category.
        /// </summary>
        static string[][] MergeMetaSettings(string[][] metaSettings, string[][] fields, bool bF, bool bG)
        {
            int metaCount = 1 + metaSettings.Length;

            int l = metaCount + fields.Length;
            int k = l;
            if (bF)
                k++;
            if (bG)
                k++;
            string[][] metaValues = new string[k][];
            metaValues[0] = new string[] { SystemKey.DataType, SystemKey.NameField };
            string[] meta;
            for (int i = 1; i < metaCount; i++)
            {
                meta = metaSettings[i - 1];
                // Columns 1 and 2 of each setting or field row become the name/type pair.
                metaValues[i] = new string[] { meta[1], meta[2] };
            }
            for (int i = metaCount; i < l; i++)
            {
                meta = fields[i - metaCount];
                metaValues[i] = new string[] { meta[1], meta[2] };
            }
            if (bF)
            {
                metaValues[l] = new string[] { SystemKey.NameField, SystemKey.DataTypeString };
            }
            if (bG)
            {
                // k - 1 is the last row; when bF is false, it equals l, so the category row takes
                // the slot the name row would have used.
                metaValues[k - 1] = new string[] { SystemKey.CategoryField, SystemKey.RequiredField };
            }
            return metaValues;
        }

    }
}

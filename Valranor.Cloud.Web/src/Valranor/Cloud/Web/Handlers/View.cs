/*
 * Renders an entity's data view as HTML for an HTTP request, or writes a short fixed response when
 * the feature check fails. Handle reads the entity and action from the query string and loads the
 * entity's feature list, command list and criteria-specific schema through AuthHelper. It then
 * merges the query filter with search conditions built by Initialize and runs the data query
 * through AuthHelper.PerformAction. The result goes to one of three table writers, optionally
 * wrapped with a toolbar from HeaderColumn and header cells from HeaderTable. One Record object
 * serves as the Input of every ActionRequest, and its Fields array is replaced between calls, so
 * the order of those steps decides what each call sees.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Valranor.Cloud.AppBase;
using Valranor.Cloud.Web.ActionServiceReference;
using AppContext = Valranor.Cloud.AppBase.AppContext;

namespace Valranor.Cloud.Web.Handlers
{
    /// <summary>
    /// Plain IHttpHandler whose work is done by static methods that keep all state in locals or in
    /// the AppContext of the current request. That is why the single reusable instance shares
    /// nothing between requests.
    /// </summary>
    public class View : IHttpHandler
    {
        #region Property

        private const string grid = "Attachment/View.css";
        private const string gridScript = "Attachment/View.js";
        private const string windowStyle = "Attachment/Window.css";
        private const string windowScript = "Attachment/Window.js";

        private const string Command = "view";
        private const string EntityMark = "<v$>.";

        private const string Root = "root";

        private const string Search = "search";
        private const string FilterKey = "filter";
        private const string SearchFields = "searchFields";
        private const string OrderBy = "orderBy";
        private const string PageSize = "pageSize";
        private const string PageIndex = "pageIndex";
        private const string Mode = "mode";

        private const string New = "<button id='btnAdd'><svg class='icon'><use href='Attachment/all-icons.svg#plus'></use></svg></button></button>";

        private const string Edit = "<button id='btnEdit'><svg class='icon'><use href='Attachment/all-icons.svg#edit'></use></svg></button></button>";

        private const string Attach =
            "<button id='btnProp'><svg class='icon'><use href='Attachment/all-icons.svg#paperclip'></use></svg></button>";

        private const string Delete = "<button id='btnDel'><svg class='icon'><use href='Attachment/all-icons.svg#trash'></use></svg></button></button>";

        private const string Refresh =
            "<button id='btnRef'><svg class='icon'><use href='Attachment/all-icons.svg#refresh'></use></svg></button></button>";

        private const string MoreAction = "<button id='btnMore'><svg class='icon'><use href='Attachment/all-icons.svg#more'></use></svg></button>";

        private const string Select = "<button id='btnPick'><svg class='icon'><use href='Attachment/all-icons.svg#pick'></use></svg></button></button>";

        private const string SearchText =
            "<form id='frmSearch' onsubmit='return false;'><input type='search' value='' id='txtSearch'/></form>";

        private const string SearchButton =
            "<button id='btnSearch' tabindex='-1'><svg class='icon'><use href='Attachment/all-icons.svg#search'></use></svg></button>";

        private const string DivEmpty = "<div id='divTitleSelector'>";

        private const string Title = "<h3 id='h3Title' tabindex='0'>{0}</h3>";

        private const string DivCommands = "<div id='divActions'>";

        private const string DivFilter = "<div id='divFilter'>";

        private const string SearchTable = "<table id='tblSearch'><tr>";
        private const string TdSearch = "<td id='tdTxtSearch'>";
        private const string TdButton = "<td id='tdBtnSearch'>";

        private const string Paging = "<span id='spanCount'></span>";

        private const string HeaderTableTag = "<table id='tblHeader'><tr>";

        private const string FieldName = "<td data-field='{0}'>";

        private const string TdEnd = "</tr></table>";

        /// <summary>
        /// Composite format with ten placeholders, {0} through {9}, one for each data- attribute,
        /// in the order shown.
        /// </summary>
        private const string DivByTable =
            "<div id='divData' data-entity='{0}' data-view='{1}' data-orderBy='{2}' data-pageSize='{3}' data-pageIndex='{4}' data-hasMore='{5}' data-searchFields='{6}' data-filter='{7}' data-mode='{8}' data-tools='{9}'>";

        private const string Table = "<table id='tblData'>";

        /// <summary>
        /// Row format: {0} takes the row id and {1} a class attribute such as RowColor or
        /// RowColor2.
        /// </summary>
        private const string Tr = "<tr id='{0}' {1}>";

        private const string Ul = "<ul id='{0}' {1}>";
        /// <summary>
        /// RowColor and RowColor2 are meant to alternate between even and odd rows, as DataColorCss
        /// and DataColorCss2 do for cells.
        /// </summary>
        private const string RowColor = "class='r1'";
        private const string RowColor2 = "class='r2'";

        private const string Tdc = "<td {0}>";
        private const string DataColorCss = "class='ch1'";
        private const string DataColorCss2 = "class='ch2'";

        private const string Detail = "<tr data-collapsed='true'>";
        private const string DetailTd = "<td style='height:1px;padding-top:0;padding-bottom:0;'></td>";
        private const string TdColSpan = "<td colspan='{0}'>";

        #endregion

        /// <summary>
        /// Reuse is possible because the handler has no instance fields.
        /// </summary>
        public bool IsReusable => true;

        /// <summary>
        /// The HttpContext argument is ignored; everything goes through AppContext.Current, so the
        /// handler relies on that being set for the running request.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            Handle(GetCurrentContext());
        }

        /// <summary>
        /// Every exit path either writes to the response and returns, or returns silently when no
        /// criteria is chosen. An empty entity value throws ArgumentNullException before anything
        /// is written.
        /// </summary>
        private static void Handle(AppContext context)
        {
            var entity = GetQueryValue(GetQueryString(GetRequest(context)), Module.bi<string>(191743129u));
            if (IsEmptyText(entity)) throw CreateArgumentNullException(Module.bh<string>(1451438647u));

            var record = new Record { EntityName = entity };
            var recordIn = new ActionRequest { ActionName = Module.bl<string>(2272776736u), Input = record };
            // First load: Schema[1] of this result becomes sLst, the feature list that gates the
            // rest of the request and the toolbar buttons in HeaderColumn.
            var response = AuthHelper.LoadDataSheet(Module.bh<string>(3846600390u), entity, context, recordIn);
            var sLst = new List<string>(response.Schema[1]);

            var action = GetQueryValue(GetQueryString(GetRequest(context)), Module.bi<string>(2201755357u));
            // When sLst lacks the checked entry, the request stops here. It writes a fixed text
            // for one matching action and otherwise hands sLst to AuthHelper.RenderPage.
            if (!sLst.Contains(Module.bk<string>(1942594777u)))
            {
                if (EqualsText(Module.bi<string>(3038898032u), action, StringComparison.OrdinalIgnoreCase))
                {
                    GetResponse(context).Write(Module.bl<string>(4048677797u));
                    return;
                }

                AuthHelper.RenderPage(context, sLst);
                return;
            }

            // command
            recordIn.ActionName = Module.bk<string>(4140770477u);
            response = AuthHelper.LoadDataSheet(Module.bl<string>(2732059402u), entity, context, recordIn);

            // data is a sequence of two-element string arrays. It is passed to ChooseOption and
            // later written by HeaderColumn as the command list.
            var data = response.Data;
            // Two actions pick a fixed criteria value, and addMode also blanks paging further
            // down. Any other action leaves criteria null, so it is resolved from cookies and
            // ChooseOption.
            var addMode = EqualsText(Module.bl<string>(334237077u), action, StringComparison.OrdinalIgnoreCase);
            var criteria = addMode
                ? Module.bj<string>(587511901u)
                : EqualsText(Module.bh<string>(633690830u), action, StringComparison.OrdinalIgnoreCase)
                    ? Module.bl<string>(2603380180u)
                    : null;

            if (criteria == null)
            {
                var cookie = GetCookie(GetRequestCookies(GetRequest(context)), Module.bl<string>(2024323681u));

                // The criteria cookie is looked up only when this first cookie exists and its
                // value matches exactly, with a case-sensitive comparison.
                if (cookie != null && EqualsText(Module.bl<string>(2719574872u), GetCookieValue(cookie), StringComparison.Ordinal))
                {
                    // The cookie name joins the entity, a fixed part and the action with a fixed
                    // separator, so each entity and action pair has its own cookie.
                    var cookieName = JoinValues(Module.bi<string>(517100708u), new[] { entity, Module.bi<string>(1964126364u), action });
                    var cookieCrt = GetCookie(GetRequestCookies(GetRequest(context)), cookieName);

                    if (cookieCrt == null)
                    {
                        // A missing cookie is created with a fixed value and added to the request
                        // cookie collection, not the response one.
                        cookieCrt = CreateCookie(cookieName, Module.bl<string>(2346021736u));
                        AddCookie(GetRequestCookies(GetRequest(context)), cookieCrt);
                    }
                }

                criteria = AuthHelper.ChooseOption(Module.bk<string>(4272083826u), entity, context, data, action);

                // An empty choice ends the request without writing any output.
                if (IsEmptyText(criteria)) return;
            }

            recordIn.ActionName = Module.bj<string>(873433307u);

            // recordQry is the same object as record, which is recordIn.Input. Assigning its
            // Fields therefore changes what the next LoadDataSheet and PerformAction calls
            // receive.
            var recordQry = record;
            recordQry.Fields = new Field[]
            {
                new Field { Key = Module.bi<string>(128227498u), Value = criteria },
            };

            // Third load, keyed by a fixed prefix plus criteria. Its Schema gives the column
            // attributes in schema[0], header names in schema[1], column names in schema[2], view
            // settings in schema[3], click handlers in schema[5] and style blocks in schema[6].
            response = AuthHelper.LoadDataSheet(ConcatText(Module.bi<string>(33647943u), criteria), entity, context, recordIn);

            var schema = response.Schema;

            // search
            var filter = GetQueryValue(GetQueryString(GetRequest(context)), Module.bk<string>(2557902336u));
            // The raw query filter is kept separately in filter, because it is echoed back,
            // encoded, into the data container attributes.
            var filterApp = IsEmptyText(filter) ? null : QueryStringParser.BuildFilter(filter);
            var searchText = GetQueryValue(GetQueryString(GetRequest(context)), Module.bk<string>(3112657139u));
            var searchFields = GetQueryValue(GetQueryString(GetRequest(context)), Module.bi<string>(4234035684u));
            string filterExpress = null;
            Filter filterCommand = null;
            var attributes = schema[0];
            // Search text alone either becomes a free-text expression or a structured filter; see
            // Initialize. Without search text both outputs stay null.
            if (!IsEmptyText(searchText)) Initialize(searchText, searchFields, attributes, out filterExpress, out filterCommand);
            // Merging rule: search filter only gives the search filter; query filter only keeps
            // the query filter; both give an And filter whose SubFilters are the query filter
            // followed by the search filter.
            if (filterCommand != null)
            {
                var tmpFilter = filterCommand;
                if (filterApp != null)
                {
                    tmpFilter = new Filter
                    {
                        Operator = FilterOperator.And,
                        SubFilters = new[] { filterApp, filterCommand },
                    };
                }

                filterApp = tmpFilter;
            }

            var orderBy = GetQueryValue(GetQueryString(GetRequest(context)), Module.bj<string>(2487180863u));
            // With no orderBy in the query, the value is taken from a cookie named by entity,
            // criteria and action after one text replacement. If that cookie is also missing,
            // orderBy stays empty and later falls back to names2[7].
            if (IsEmptyText(orderBy))
            {
                var cookieName = JoinValues(Module.bh<string>(822022490u), new[] { entity, Module.bl<string>(1316310930u), criteria, action });
                var cookie = GetCookie(GetRequestCookies(GetRequest(context)), cookieName);
                if (cookie != null) orderBy = ReplaceText(GetCookieValue(cookie), Module.bj<string>(4270808873u), Module.bk<string>(2274646045u));
            }

            string pageSizeString;
            string pageIndexString;
            // In add mode both paging values are empty strings, which are sent as is and also keep
            // int.Parse from running in the page-full check below.
            if (addMode)
            {
                pageSizeString = "";
                pageIndexString = "";
            }
            else
            {
                pageSizeString = GetQueryValue(GetQueryString(GetRequest(context)), Module.bk<string>(1210831532u));
                pageIndexString = GetQueryValue(GetQueryString(GetRequest(context)), Module.bi<string>(440112803u));
                if (IsEmptyText(pageSizeString))
                {
                    pageSizeString = Module.bj<string>(2321478955u);
                }

                if (IsEmptyText(pageIndexString))
                {
                    pageIndexString = Module.bj<string>(2419449770u);
                }
            }

            // Field order matters: the order-by value sits at index 1, which the retry below
            // clears by position.
            recordQry.Fields = new Field[]
            {
                new Field { Key = Module.bi<string>(128227498u), Value = criteria },
                new Field { Key = Module.bj<string>(3717036198u), Value = orderBy },
                new Field { Key = Module.bl<string>(3889895370u), Value = pageSizeString },
                new Field { Key = Module.bl<string>(3568197315u), Value = pageIndexString },
                new Field { Key = Module.bk<string>(1510281509u), Value = filterApp },
                new Field { Key = Module.bi<string>(2190413630u), Value = filterExpress }
            };

            // A new ActionRequest, but its Input is again the same record, now carrying all six
            // fields.
            recordIn = new ActionRequest { ActionName = Module.bj<string>(1463714737u), Input = record };

            // data query
            var response2 = AuthHelper.PerformAction(context, recordIn);
            // Retry rule: when the query fails and orderBy is set, the error message is checked
            // for a fixed text wrapped around the first word of orderBy. For "Name desc" the space
            // is at index 4, so "Name" is searched for. On a match, sorting is dropped and the
            // query runs once more.
            if (!IsEmptyText(response2.ErrorMessage) && !IsEmptyText(orderBy))
            {
                var index = IndexOfChar(orderBy, ' ');
                if (ContainsText(response2.ErrorMessage, ConcatThree(Module.bh<string>(2578888597u), index > 0 ? SubstringRange(orderBy, 0, index) : orderBy,
                        Module.bl<string>(1773846489u))))
                {
                    orderBy = null;
                    // Clearing Fields[1] alters the record that recordIn still points to, so the
                    // second PerformAction runs without sorting.
                    recordQry.Fields[1].Value = null;
                    response2 = AuthHelper.PerformAction(context, recordIn);
                }
            }

            var output = response2.Output as DataSheet;
            // The mode value has two substrings removed, then leading and trailing '<', '>' and
            // spaces trimmed, then is upper-cased. " <abc>" becomes "ABC" when neither removed
            // substring occurs in it; a missing value takes a fixed default.
            var valueType = GetQueryValue(GetQueryString(GetRequest(context)), Module.bj<string>(1466787840u));
            valueType = !IsEmptyText(valueType)
                ? ToUpperInvariantText(TrimChars(ReplaceText(ReplaceText(valueType, Module.bl<string>(534414192u), ""), Module.bj<string>(3511015470u), ""), new[] { '<', '>', ' ' }))
                : Module.bi<string>(3860022531u);

            // The last attribute is the row id column. With four attributes, clickIndex is 3:
            // cells 0 to 2 are rendered and data[i][3] becomes the row id.
            var clickIndex = attributes.Length - 1;

            // A null Output means the query failed. The error message is written in a wrapper
            // chosen by mode, and in one mode it is laid out with the attribute count so it can
            // span all columns.
            if (output == null)
            {
                if (EqualsText(valueType, Module.bk<string>(2501785487u), StringComparison.Ordinal))
                {
                    GetResponse(context).Write(Module.bj<string>(3929203132u));
                    GetResponse(context).Write(Module.bh<string>(825970098u), Module.bk<string>(3810269151u));
                    GetResponse(context).Write(Module.bj<string>(196859339u));
                    GetResponse(context).Write(Module.bj<string>(1414299435u));
                    GetResponse(context).Write(response2.ErrorMessage);
                    GetResponse(context).Write(Module.bj<string>(2850052671u));
                }
                else if (EqualsText(valueType, Module.bk<string>(2925013022u), StringComparison.Ordinal))
                {
                    GetResponse(context).Write(Module.bj<string>(882652616u));
                    GetResponse(context).Write(Module.bh<string>(3717758036u));
                    GetResponse(context).Write(Module.bh<string>(1455809590u), (object)attributes.Length);
                    GetResponse(context).Write(response2.ErrorMessage);
                    GetResponse(context).Write(Module.bj<string>(2887175561u));
                    GetResponse(context).Write(Module.bi<string>(2644747327u));
                    GetResponse(context).Write(Module.bh<string>(2600457570u));
                }
                else
                {
                    GetResponse(context).Write(Module.bl<string>(1347884212u));
                    GetResponse(context).Write(response2.ErrorMessage);
                    GetResponse(context).Write(Module.bl<string>(1756866801u));
                }
                return;
            }

            var data2 = output.Data;

            // A response cookie is set from the first value of the result's Schema[2] before any
            // rows are written.
            AddCookie(GetResponseCookies(GetResponse(context)), CreateCookie(Module.bl<string>(2233129155u), output.Schema[2][0]));

            var names = schema[2];
            var names2 = schema[3];

            // names2 holds view settings: the title at index 2, background colour at 3, row class
            // at 4, row template at 5, row type at 6, default order at 7 and default search fields
            // at 8.
            var rowTemplate = names2[5];
            var rowType = names2[6];
            if (IsEmptyText(orderBy))
            {
                orderBy = names2[7];
            }

            if (IsEmptyText(searchFields))
            {
                searchFields = names2[8];
            }

            // columnIndex stays -1 when orderBy is empty or its first word matches no attribute
            // exactly. Since no cell index is -1, GotTable then marks no sorted column.
            var columnIndex = -1;
            if (!IsEmptyText(orderBy))
            {
                var spaceIndex = IndexOfChar(orderBy, ' ');
                var orgBy = spaceIndex > 0 ? SubstringRange(orderBy, 0, spaceIndex) : orderBy;
                for (var i = 0; i < attributes.Length; i++)
                {
                    if (EqualsText(orgBy, attributes[i], StringComparison.Ordinal))
                    {
                        columnIndex = i;
                        break;
                    }
                }
            }

            // No-cache is set before the first write of any successful rendering mode.
            SetCacheControl(GetResponse(context), HttpCacheability.NoCache, TimeSpan.Zero);

            // Full page mode writes the page head, settings, toolbar, data container, rows and
            // trailing style and script blocks.
            if (EqualsText(valueType, Module.bl<string>(584160209u), StringComparison.Ordinal))
            {
                var title = ToText(ReplacePlaceholder(ReplacePlaceholder(ReplaceTokens(CreateBuilder(names2[2]), Module.bl<string>(2907821517u), Module.bh<string>(1676420635u)),
                    Module.bk<string>(3565600000u), Module.bh<string>(2578465262u)), Module.bl<string>(221344496u), Module.bj<string>(3861472039u)));
                var backgColor = names2[3];
                var cssClassRow = names2[4];
                // Empty view settings fall back to session values and then to fixed defaults. The
                // header class has no view setting and comes only from the session or a default.
                if (IsEmptyText(backgColor)) backgColor = AuthHelper.ReadSessionData(context, Module.bk<string>(217563693u)) ?? Module.bi<string>(3761137909u);
                if (IsEmptyText(cssClassRow)) cssClassRow = Module.bh<string>(352182881u);
                var cssClassHead = AuthHelper.ReadSessionData(context, Module.bl<string>(2457444240u)) ?? Module.bi<string>(593902922u);

                var clicks = schema[5];
                // Page-full check: with page size 20, 15 rows give the first value and 20 rows
                // give the second. Add mode always gives the first, and int.Parse is skipped
                // there.
                var paging = addMode || data2.Length < int.Parse(pageSizeString)
                    ? Module.bk<string>(1855212660u)
                    : Module.bk<string>(4217516919u);
                GetResponse(context).Write(Module.bj<string>(3929203132u));
                GetResponse(context).Write(Module.bj<string>(768702151u), title);
                GetResponse(context).Write(Module.bk<string>(251714926u));
                GetResponse(context).Write(Module.bk<string>(3649668314u), backgColor);
                GetResponse(context).Write(Module.bh<string>(641586046u), cssClassRow);
                GetResponse(context).Write(Module.bh<string>(4249764554u), cssClassHead);
                GetResponse(context).Write(Module.bl<string>(2578688150u), Module.bi<string>(4282505567u));
                // One formatted line is written for each entry of schema[5].
                foreach (var c in clicks)
                {
                    GetResponse(context).Write(Module.bk<string>(4174921710u), c);
                }

                var titleToggle = GetQueryValue(GetQueryString(GetRequest(context)), Module.bi<string>(1710293504u));
                // The title toggle is upper-cased and compared exactly, so any letter case of the
                // expected value turns it on.
                var showTitle = !IsEmptyText(titleToggle) && EqualsExact(Module.bk<string>(3171659953u), ToUpperInvariantText(titleToggle));
                if (showTitle)
                {
                    GetResponse(context).Write(Module.bh<string>(3736786999u));
                }
                else
                {
                    GetResponse(context).Write(Module.bl<string>(2865233782u));
                }

                var tools = GetQueryValue(GetQueryString(GetRequest(context)), Module.bl<string>(1829834771u));
                // HeaderColumn receives the header names from schema[1] and the command list from
                // the second load.
                HeaderColumn(context, attributes, schema[1], data, sLst, tools, title);

                // Ten format arguments in a fixed order. Values that come from the query or the
                // schema are attribute-encoded; the paging value is a fixed string and is passed
                // as is.
                GetResponse(context).Write(Module.bk<string>(1446628869u), new object[]
                {
                    HttpUtility.HtmlAttributeEncode(entity), HttpUtility.HtmlAttributeEncode(criteria), HttpUtility.HtmlAttributeEncode(orderBy),
                    HttpUtility.HtmlAttributeEncode(pageSizeString), HttpUtility.HtmlAttributeEncode(pageIndexString), paging,
                    HttpUtility.HtmlAttributeEncode(searchFields), HttpUtility.HtmlAttributeEncode(filter), HttpUtility.HtmlAttributeEncode(action),
                    HttpUtility.HtmlAttributeEncode(tools)
                });

                // An empty row template selects the plain grouped table. A template starting with
                // a fixed prefix, or any other template, goes to RowDetailTable inside one of two
                // wrappers.
                if (IsEmptyText(rowTemplate))
                {
                    // hideOuter maps the index of each column whose name equals a fixed name,
                    // ignoring case, to a fixed text that GotTable appends to that cell's class.
                    var hideOuter = new Dictionary<int, string>();
                    for (var i = 0; i < names.Length; i++)
                    {
                        if (EqualsText(names[i], Module.bk<string>(3401685360u), StringComparison.OrdinalIgnoreCase))
                        {
                            hideOuter.Add(i, Module.bj<string>(427219237u));
                        }
                    }

                    GetResponse(context).Write(Module.bi<string>(1452341268u));
                    RowGroupTable(context, clickIndex);
                    GotTable(context, data2, clickIndex, columnIndex, hideOuter);
                    GetResponse(context).Write(Module.bl<string>(2554827210u));
                }
                else if (StartsWithText(rowTemplate, Module.bh<string>(851063344u), StringComparison.OrdinalIgnoreCase))
                {
                    GetResponse(context).Write(Module.bi<string>(2077269997u));
                    RowDetailTable(context, data2, clickIndex, rowTemplate, rowType, attributes);
                    GetResponse(context).Write(Module.bk<string>(3450266418u));
                }
                else
                {
                    GetResponse(context).Write(Module.bk<string>(49640984u));
                    RowDetailTable(context, data2, clickIndex, rowTemplate, rowType, attributes);
                    GetResponse(context).Write(Module.bj<string>(2865418186u));
                }

                GetResponse(context).Write(Module.bk<string>(951090799u));

                if (showTitle)
                {
                    GetResponse(context).Write(Module.bj<string>(3550965809u));
                    GetResponse(context).Write(Module.bl<string>(1026186157u));
                    GetResponse(context).Write(title);
                    GetResponse(context).Write(Module.bj<string>(4125881724u));
                    GetResponse(context).Write(Module.bl<string>(1756866801u));
                }

                // Custom button text goes through two replacements and is then attribute-encoded.
                // Without it, a fixed block is written.
                var buttons = GetQueryValue(GetQueryString(GetRequest(context)), Module.bj<string>(1251302149u));
                if (!IsEmptyText(buttons))
                {
                    GetResponse(context).Write(Module.bi<string>(951897899u));
                    GetResponse(context).Write(Module.bl<string>(1803033677u));
                    GetResponse(context).Write(Module.bk<string>(3099349418u));
                    GetResponse(context).Write(Module.bk<string>(3493289465u),
                        HttpUtility.HtmlAttributeEncode(ReplaceText(ReplaceText(buttons, Module.bk<string>(604395787u), Module.bj<string>(3225094064u)), Module.bj<string>(1798560137u), Module.bj<string>(1512638731u))));
                }
                else
                {
                    GetResponse(context).Write(Module.bh<string>(1150615993u));
                }

                // schema[6] must hold at least three entries; each is written raw between fixed
                // script or style wrappers.
                var style = schema[6];

                GetResponse(context).Write(Module.bh<string>(3197308600u), Module.bk<string>(2264010370u));
                GetResponse(context).Write(Module.bh<string>(3210982357u));
                GetResponse(context).Write(style[0]);
                GetResponse(context).Write(Module.bi<string>(3761924646u));
                GetResponse(context).Write(Module.bi<string>(2700439561u), Module.bj<string>(292371186u));
                GetResponse(context).Write(Module.bk<string>(2920577115u));
                GetResponse(context).Write(style[1]);
                GetResponse(context).Write(Module.bl<string>(3251271448u));
                GetResponse(context).Write(Module.bh<string>(3197308600u), Module.bk<string>(396122077u));
                GetResponse(context).Write(Module.bk<string>(527435426u));
                GetResponse(context).Write(style[2]);
                GetResponse(context).Write(Module.bk<string>(2683229836u));
                GetResponse(context).Write(Module.bh<string>(432955418u));
                GetResponse(context).Write(Module.bl<string>(4152026002u));
                return;
            }

            // Rows-only mode writes just the rows inside a wrapper, with no head, toolbar or
            // container. It uses the same hidden-column rule with its own fixed name and class
            // text.
            if (EqualsText(valueType, Module.bi<string>(317386608u), StringComparison.Ordinal))
            {
                var hideOuter = new Dictionary<int, string>();
                for (var i = 0; i < names.Length; i++)
                {
                    if (EqualsText(names[i], Module.bh<string>(3941046684u), StringComparison.OrdinalIgnoreCase))
                    {
                        hideOuter.Add(i, Module.bk<string>(4199773291u));
                    }
                }

                GetResponse(context).Write(Module.bh<string>(553764963u));
                if (IsEmptyText(rowTemplate))
                {
                    GotTable(context, data2, clickIndex, columnIndex, hideOuter);
                }
                else
                {
                    RowDetailTable(context, data2, clickIndex, rowTemplate, rowType, attributes);
                }

                GetResponse(context).Write(Module.bk<string>(3450266418u));
                return;
            }

            // Default mode: rows through NormalTable, or the template writer, inside a fixed
            // wrapper, with no header or toolbar.
            GetResponse(context).Write(Module.bh<string>(1570554852u));
            if (IsEmptyText(rowTemplate))
            {
                NormalTable(context, data2, clickIndex);
            }
            else
            {
                RowDetailTable(context, data2, clickIndex, rowTemplate, rowType, attributes);
            }

            GetResponse(context).Write(Module.bj<string>(2865418186u));
        }

        /// <summary>
        /// Builds search output. Without search fields, the text is passed through as a free
        /// expression and filterCommand is null. Otherwise the text is parsed once; if it names its
        /// own field, that single condition is used. If not, it is copied to every listed field,
        /// and the copies are joined with Or.
        /// </summary>
        private static void Initialize(string searchText, string searchFields, string[] attributes, out string filterExpress, out Filter filterCommand)
        {
            if (IsEmptyText(searchFields))
            {
                filterExpress = searchText;
                filterCommand = null;
                return;
            }
            filterExpress = null;
            // Split on commas only, without trimming or dropping empty entries, so "A, B" yields
            // the field names "A" and " B".
            var filterArray = SplitText(searchFields, new[] { ',' });
            var conditions = new List<Condition>();
            var condition = QueryStringParser.ParseCondition(searchText, attributes);
            if (!IsEmptyText(condition.FieldName))
            {
                var filter2 = new Filter
                {
                    Operator = FilterOperator.Or,
                    Conditions = new[] { condition },
                };
                filterCommand = filter2;
                return;
            }

            // For fields "A,B" this makes two conditions that share the parsed Operator, Values
            // and IsNot, with FieldName "A" and "B". The filter matches when either field matches.
            for (var i = 0; i < filterArray.Length; i++)
            {
                conditions.Add(new Condition
                {
                    Operator = condition.Operator,
                    Values = condition.Values,
                    IsNot = condition.IsNot,
                    FieldName = filterArray[i],
                });
            }

            var filter3 = new Filter
            {
                Operator = FilterOperator.Or,
                Conditions = conditions.ToArray()
            };
            filterCommand = filter3;
        }

        /// <summary>
        /// Three toolbar forms: an empty tools value writes the full toolbar and the header table;
        /// one fixed value writes nothing; any other value is read as a comma list of tokens that
        /// pick individual parts.
        /// </summary>
        private static void HeaderColumn(AppContext context, string[] attributes, string[] names, IEnumerable<string[]> commands, IList<string> features, string tools,
            string title)
        {
            if (IsEmptyText(tools))
            {
                GetResponse(context).Write(Module.bi<string>(2390914467u));
                GetResponse(context).Write(Module.bj<string>(858067792u));
                GetResponse(context).Write(Module.bk<string>(921375473u), title);
                GetResponse(context).Write(Module.bi<string>(347292413u));
                // Each command entry writes its first two elements into a formatted item, so every
                // entry needs at least two elements.
                foreach (var command in commands)
                {
                    GetResponse(context).Write(Module.bj<string>(1531077349u), command[0], command[1]);
                }

                GetResponse(context).Write(Module.bl<string>(2297191736u));
                GetResponse(context).Write(Module.bl<string>(1756866801u));
                GetResponse(context).Write(Module.bl<string>(2265895484u));
                GetResponse(context).Write(Module.bh<string>(3241430809u));
                // In the full toolbar, each optional button appears only when the feature list
                // contains its entry.
                if (features.Contains(Module.bk<string>(1943930800u)))
                {
                    GetResponse(context).Write(Module.bk<string>(2796371719u));
                }

                if (features.Contains(Module.bh<string>(4105555103u)))
                {
                    GetResponse(context).Write(Module.bk<string>(2698995684u));
                }

                GetResponse(context).Write(Module.bk<string>(3355562429u));
                if (features.Contains(Module.bh<string>(3232127995u)))
                {
                    GetResponse(context).Write(Module.bl<string>(1937955164u));
                }

                GetResponse(context).Write(Module.bk<string>(3287687801u));
                if (features.Contains(Module.bl<string>(2247168689u)))
                {
                    GetResponse(context).Write(Module.bi<string>(101840023u));
                }

                GetResponse(context).Write(Module.bl<string>(1756866801u));
                GetResponse(context).Write(Module.bk<string>(564044786u));
                GetResponse(context).Write(Module.bk<string>(826671484u));
                GetResponse(context).Write(Module.bk<string>(1970118404u));
                GetResponse(context).Write(Module.bi<string>(1615112903u));
                GetResponse(context).Write(Module.bh<string>(3341518051u));
                GetResponse(context).Write(Module.bl<string>(881997324u));
                GetResponse(context).Write(Module.bi<string>(1974867045u));
                GetResponse(context).Write(Module.bi<string>(1331374238u));
                GetResponse(context).Write(Module.bl<string>(881997324u));
                GetResponse(context).Write(Module.bl<string>(3531851845u));
                GetResponse(context).Write(Module.bl<string>(1756866801u));
                GetResponse(context).Write(Module.bi<string>(3956361251u));
                HeaderTable(context, attributes, names);
                GetResponse(context).Write(Module.bl<string>(1756866801u));
                return;
            }

            if (EqualsText(tools, Module.bl<string>(3265865042u), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            GetResponse(context).Write(Module.bi<string>(2390914467u));
            // A fixed substring is removed before splitting, and tokens are then matched exactly
            // and case-sensitively with List.Contains.
            var texts = new List<string>(SplitText(ReplaceText(tools, Module.bh<string>(118459007u), string.Empty), new[] { ',' }));
            var nameFlag = texts.Contains(Module.bi<string>(1710293504u));
            var typeFlag = texts.Contains(Module.bl<string>(1765495160u));
            var numerical = texts.Contains(Module.bl<string>(3954234981u));

            GetResponse(context).Write(Module.bi<string>(1565484901u));
            if (nameFlag)
            {
                GetResponse(context).Write(Module.bj<string>(4009349464u), title);
            }

            if (typeFlag)
            {
                GetResponse(context).Write(Module.bh<string>(1502186067u));
                foreach (var command in commands)
                {
                    GetResponse(context).Write(Module.bh<string>(1515859824u), command[0], command[1]);
                }

                GetResponse(context).Write(Module.bh<string>(2889437400u));
            }

            GetResponse(context).Write(Module.bk<string>(951090799u));
            GetResponse(context).Write(Module.bj<string>(1718905113u));

            // The button group is written when any of seven tokens is present. Inside it, some
            // buttons also need a matching feature entry, while others need only their token.
            var single = texts.Contains(Module.bl<string>(322029577u)) || texts.Contains(Module.bi<string>(1368502394u)) || texts.Contains(Module.bj<string>(1555907827u)) ||
                         texts.Contains(Module.bj<string>(1109816584u)) || texts.Contains(Module.bi<string>(707046555u)) || texts.Contains(Module.bl<string>(3081474568u)) ||
                         texts.Contains(Module.bk<string>(1428671322u));

            if (single)
            {
                GetResponse(context).Write(Module.bj<string>(301222014u));
                if (texts.Contains(Module.bh<string>(1424514468u)) && features.Contains(Module.bj<string>(1072816521u)))
                {
                    GetResponse(context).Write(Module.bl<string>(1536130857u));
                }

                if (texts.Contains(Module.bl<string>(3210153790u)) && features.Contains(Module.bi<string>(4279959665u)))
                {
                    GetResponse(context).Write(Module.bl<string>(3916696464u));
                }

                if (texts.Contains(Module.bi<string>(707046555u)))
                {
                    GetResponse(context).Write(Module.bj<string>(639754652u));
                }

                if (texts.Contains(Module.bl<string>(450708799u)) && features.Contains(Module.bj<string>(3523553536u)))
                {
                    GetResponse(context).Write(Module.bl<string>(1937955164u));
                }

                if (texts.Contains(Module.bl<string>(322029577u)))
                {
                    GetResponse(context).Write(Module.bk<string>(3287687801u));
                }

                if (texts.Contains(Module.bi<string>(2674052086u)) && features.Contains(Module.bk<string>(3895887407u)))
                {
                    GetResponse(context).Write(Module.bl<string>(2662670573u));
                }

                if (texts.Contains(Module.bl<string>(2952795346u)))
                {
                    GetResponse(context).Write(Module.bi<string>(3979601778u));
                }

                GetResponse(context).Write(Module.bk<string>(951090799u));
            }

            if (numerical)
            {
                GetResponse(context).Write(Module.bk<string>(564044786u));
                GetResponse(context).Write(Module.bh<string>(3529426376u));
                GetResponse(context).Write(Module.bl<string>(2035061104u));
                GetResponse(context).Write(Module.bj<string>(2920979694u));
                if (texts.Contains(Module.bi<string>(1633676981u)))
                {
                    GetResponse(context).Write(Module.bk<string>(1872742369u));
                }

                GetResponse(context).Write(Module.bk<string>(1679754160u));
                GetResponse(context).Write(Module.bi<string>(1974867045u));
                GetResponse(context).Write(Module.bj<string>(52546325u));
                GetResponse(context).Write(Module.bh<string>(3259898844u));
                GetResponse(context).Write(Module.bk<string>(3821813011u));
                GetResponse(context).Write(Module.bh<string>(2907058765u));
            }

            // The header table appears only when its token is listed. The closing text written
            // before and after it is the same fixed string.
            GetResponse(context).Write(Module.bh<string>(2907058765u));
            if (texts.Contains(Module.bl<string>(588016380u)))
            {
                HeaderTable(context, attributes, names);
            }

            GetResponse(context).Write(Module.bh<string>(2907058765u));
        }

        /// <summary>
        /// Writes one header cell for each attribute except the last, the id column, using the
        /// attribute as the cell key and names[i] as its text. names must therefore have at least
        /// attributes.Length - 1 entries.
        /// </summary>
        private static void HeaderTable(AppContext context, string[] attributes, string[] names)
        {
            GetResponse(context).Write(Module.bk<string>(1720799427u));
            for (var i = 0; i < attributes.Length - 1; i++)
            {
                GetResponse(context).Write(Module.bh<string>(2811765801u), attributes[i]);
                GetResponse(context).Write(Module.bj<string>(3480161613u));
                GetResponse(context).Write(names[i]);
                GetResponse(context).Write(Module.bk<string>(2206771417u));
                GetResponse(context).Write(Module.bl<string>(881997324u));
            }

            GetResponse(context).Write(Module.bi<string>(2957790751u));
        }

        /// <summary>
        /// columnCount is clickIndex, so one column entry is written for each visible column,
        /// matching the cells written per row.
        /// </summary>
        private static void RowGroupTable(AppContext context, int columnCount)
        {
            GetResponse(context).Write(Module.bl<string>(1488770934u));
            for (var j = 0; j < columnCount; j++)
            {
                GetResponse(context).Write(Module.bj<string>(996357427u));
            }

            GetResponse(context).Write(Module.bj<string>(3176170070u));
        }

        /// <summary>
        /// Writes one row per record with its id from data[i][clickIndex] and a class that
        /// alternates by row parity. The sorted column gets a parity-based class, and hidden
        /// columns get hidRow's text appended to that class.
        /// </summary>
        private static void GotTable(AppContext context, string[][] data, int clickIndex, int colIndex, Dictionary<int, string> hidRow)
        {
            // One builder is cleared and reused for every cell. StringBuilder.Replace works in
            // place, so the discarded return values of the chained replacements do not matter and
            // ToText reads the replaced text.
            var sb0 = CreateEmptyBuilder();
            for (var i = 0; i < data.Length; i++)
            {
                var rowClass = i % 2 == 0 ? Module.bh<string>(3512228346u) : Module.bk<string>(2639992870u);
                GetResponse(context).Write(Module.bi<string>(1557661504u), data[i][clickIndex], rowClass);
                for (var j = 0; j < clickIndex; j++)
                {
                    var celClass = string.Empty;
                    if (j == colIndex)
                    {
                        celClass = i % 2 == 0 ? Module.bk<string>(640791228u) : Module.bk<string>(1394734008u);
                    }

                    if (hidRow.ContainsKey(j))
                    {
                        // For a column that is both sorted and hidden, the hidden text is added
                        // after the sort class, so both stay in the attribute.
                        celClass = ConcatFour(celClass, Module.bl<string>(410784188u), hidRow[j], Module.bl<string>(1773846489u));
                    }

                    GetResponse(context).Write(Module.bi<string>(3562396237u), celClass);
                    ReplacePlaceholder(ReplacePlaceholder(ReplacePlaceholder(AppendText(ClearBuilder(sb0), data[i][j]), Module.bj<string>(3560185118u), Module.bk<string>(1663774393u)),
                        Module.bh<string>(545446412u), Module.bj<string>(1841583579u)), Module.bk<string>(1168022404u), Module.bl<string>(92665274u));
                    GetResponse(context).Write(ToText(sb0));
                    GetResponse(context).Write(Module.bj<string>(2887175561u));
                }

                GetResponse(context).Write(Module.bl<string>(2619166821u));
            }
        }

        /// <summary>
        /// Like GotTable, but without sorted or hidden columns and with its own row, cell and text
        /// replacement strings. Each cell is written with one fixed opening.
        /// </summary>
        private static void NormalTable(AppContext context, string[][] data, int clickIndex)
        {
            var sb0 = CreateEmptyBuilder();
            for (var i = 0; i < data.Length; i++)
            {
                var rowClass = i % 2 == 0 ? Module.bj<string>(1847975439u) : Module.bj<string>(3563503875u);
                GetResponse(context).Write(Module.bi<string>(3467816682u), data[i][clickIndex], rowClass);
                for (var j = 0; j < clickIndex; j++)
                {
                    GetResponse(context).Write(Module.bh<string>(99430044u));
                    ReplacePlaceholder(ReplacePlaceholder(ReplacePlaceholder(AppendText(ClearBuilder(sb0), data[i][j]), Module.bl<string>(2907821517u), Module.bk<string>(1663774393u)),
                        Module.bi<string>(2277770834u), Module.bj<string>(1841583579u)), Module.bh<string>(2147953584u), Module.bj<string>(3861472039u));
                    GetResponse(context).Write(ToText(sb0));
                    GetResponse(context).Write(Module.bl<string>(3857406071u));
                }

                GetResponse(context).Write(Module.bk<string>(2590289708u));
            }
        }

        /// <summary>
        /// type is a row template that must contain '&gt;'; with none, IndexOfChar returns -1 and
        /// SubstringRange throws. The part before '&gt;' becomes the row opening and the rest the
        /// body.
        /// </summary>
        private static void RowDetailTable(AppContext context, string[][] data, int clickIndex, string type,
            string colType, string[] colName)
        {
            var index = IndexOfChar(type, '>');

            // The opening embeds the numbers clickIndex and clickIndex + 1. With four attributes
            // and four values per row, those are 3, the id index in args, and 4, the index of the
            // appended row class.
            var nameBody = ConcatObjects(new object[]
            {
                SubstringRange(type, 0, index), Module.bj<string>(3246851439u), clickIndex, Module.bh<string>(3983761295u), clickIndex + 1, Module.bk<string>(2178178195u)
            });

            var str = SubstringFrom(type, index + 1);
            var sb = CreateBuilder(str);
            ReplacePlaceholder(ReplacePlaceholder(sb, Module.bk<string>(407665937u), Module.bj<string>(670485682u)), Module.bl<string>(1562654921u), Module.bl<string>(3500278563u));
            // Matches are found in the unmodified body text, while replacements go into the
            // builder that already has the two earlier replacements applied.
            var matches = MatchAll(str, Module.bk<string>(670292635u), RegexOptions.CultureInvariant);
            foreach (Match m in matches)
            {
                // Each match has surrounding parentheses trimmed and its first character dropped,
                // then is compared to the column names ignoring case. If the remainder is "Price"
                // and colName[3] is "Price", the match becomes "{3}". Names that match no column
                // stay as they are.
                var s = SubstringFrom(TrimChars(GetCaptureValue(m), new[] { '(', ')' }), 1);
                for (var i = 0; i < colName.Length; i++)
                {
                    if (EqualsText(s, colName[i], StringComparison.OrdinalIgnoreCase))
                    {
                        ReplacePlaceholder(sb, GetCaptureValue(m), ConcatObjectsThree('{', i, '}'));
                        break;
                    }
                }
            }

            ReplacePlaceholder(sb, Module.bk<string>(2572118242u), Module.bi<string>(1027312330u));

            // Inserting the opening at index 0 gives start, a composite format string that is
            // filled once per row.
            InsertText(sb, 0, nameBody);
            var start = ToText(sb);

            // When colType is empty or differs from a fixed value, visible cells pass through
            // three text replacements before formatting. The other case writes raw values with a
            // different even-row class.
            if (IsEmptyText(colType) || !EqualsText(colType, Module.bk<string>(2501785487u), StringComparison.OrdinalIgnoreCase))
            {
                var sb0 = CreateEmptyBuilder();
                for (var i = 0; i < data.Length; i++)
                {
                    // A string[] row is viewed as object[]. Array.Resize then allocates a new
                    // object[] and copies into it, so data[i] keeps its length and the replaced
                    // cell values below do not write back into it.
                    object[] args = data[i];
                    Array.Resize(ref args, args.Length + 1);
                    // The row class goes in the extra last slot, index data[i].Length, which the
                    // template can reference through the embedded clickIndex + 1 when rows have
                    // attributes.Length values.
                    args[args.Length - 1] = i % 2 == 0 ? Module.bh<string>(3512228346u) : Module.bk<string>(2639992870u);
                    for (var j = 0; j < clickIndex; j++)
                    {
                        args[j] = ToText(ReplacePlaceholder(ReplacePlaceholder(ReplacePlaceholder(AppendObject(ClearBuilder(sb0), args[j]), Module.bj<string>(3560185118u), Module.bl<string>(2779142295u)),
                            Module.bj<string>(2127504985u), Module.bk<string>(1795087742u)), Module.bj<string>(4147393445u), Module.bi<string>(820190188u)));
                    }

                    GetResponse(context).Write(start, args);
                }
                return;
            }

            for (var i = 0; i < data.Length; i++)
            {
                object[] args = data[i];
                Array.Resize(ref args, args.Length + 1);
                args[args.Length - 1] = i % 2 == 0 ? Module.bk<string>(1886050090u) : Module.bk<string>(2639992870u);
                GetResponse(context).Write(start, args);
            }
        }

        internal static AppContext GetCurrentContext()
        {
            return AppContext.Current;
        }

        internal static IAppRequest GetRequest(AppContext context)
        {
            return context.Request;
        }

        internal static NameValueCollection GetQueryString(IAppRequest request)
        {
            return request.QueryString;
        }

        internal static string GetQueryValue(NameValueCollection queryString, string key)
        {
            return queryString[key];
        }

        internal static bool IsEmptyText(string value)
        {
            return string.IsNullOrEmpty(value);
        }

        internal static ArgumentNullException CreateArgumentNullException(string name)
        {
            return new ArgumentNullException(name);
        }

        /// <summary>
        /// str1 is the receiver, so it must not be null. Most callers pass a fixed value or one
        /// already checked for emptiness as the first argument.
        /// </summary>
        internal static bool EqualsText(string str1, string str2, StringComparison comparison)
        {
            return str1.Equals(str2, comparison);
        }

        internal static IAppResponse GetResponse(AppContext context)
        {
            return context.Response;
        }

        internal static void WriteText(IAppResponse response, string attribute)
        {
            response.Write(attribute);
        }

        internal static AppCookieCollection GetRequestCookies(IAppRequest request)
        {
            return request.Cookies;
        }

        internal static AppCookie GetCookie(AppCookieCollection cookies, string attribute)
        {
            return cookies[attribute];
        }

        internal static string GetCookieValue(AppCookie cookie)
        {
            return cookie.Value;
        }

        internal static string JoinValues(string attribute, string[] values)
        {
            return string.Join(attribute, values);
        }

        internal static AppCookie CreateCookie(string attribute, string value)
        {
            return new AppCookie(attribute, value);
        }

        internal static void AddCookie(AppCookieCollection cookies, AppCookie cookie)
        {
            cookies.Add(cookie);
        }

        internal static string ConcatText(string str1, string str2)
        {
            return str1 + str2;
        }

        /// <summary>
        /// string.Replace returns a new string; the input string is left unchanged.
        /// </summary>
        internal static string ReplaceText(string str, string oldValue, string newValue)
        {
            return str.Replace(oldValue, newValue);
        }

        internal static int IndexOfChar(string str, char value)
        {
            return str.IndexOf(value);
        }

        /// <summary>
        /// Throws when the range falls outside the string. Callers take a prefix only when the
        /// found index is greater than zero.
        /// </summary>
        internal static string SubstringRange(string str, int startIndex, int length)
        {
            return str.Substring(startIndex, length);
        }

        internal static string ConcatThree(string str1, string str2, string str3)
        {
            return str1 + str2 + str3;
        }

        internal static bool ContainsText(string str, string value)
        {
            return str.Contains(value);
        }

        internal static string TrimChars(string str, char[] trimChars)
        {
            return str.Trim(trimChars);
        }

        internal static string ToUpperInvariantText(string str)
        {
            return str.ToUpperInvariant();
        }

        internal static void WriteFormat(IAppResponse response, string format, object arg0)
        {
            response.Write(format, arg0);
        }

        internal static AppCookieCollection GetResponseCookies(IAppResponse response)
        {
            return response.Cookies;
        }

        internal static void SetCacheControl(IAppResponse response, HttpCacheability cacheability, TimeSpan duration)
        {
            response.SetCacheControl(cacheability, duration);
        }

        internal static StringBuilder CreateBuilder(string value)
        {
            return new StringBuilder(value);
        }

        /// <summary>
        /// StringBuilder.Replace changes the builder in place and returns the same instance, which
        /// is what allows the chained calls in Handle to be nested.
        /// </summary>
        internal static StringBuilder ReplaceTokens(StringBuilder sb, string oldValue, string newValue)
        {
            return sb.Replace(oldValue, newValue);
        }

        /// <summary>
        /// Same in-place replacement as ReplaceTokens; callers rely on the side effect rather than
        /// on the return value.
        /// </summary>
        internal static StringBuilder ReplacePlaceholder(StringBuilder sb, string oldValue, string newValue)
        {
            return sb.Replace(oldValue, newValue);
        }

        internal static string ToText(object value)
        {
            return value.ToString();
        }

        internal static bool EqualsExact(string str, string value)
        {
            return str.Equals(value);
        }

        internal static void WriteFormatArgs(IAppResponse response, string format, object[] args)
        {
            response.Write(format, args);
        }

        internal static bool StartsWithText(string str, string value, StringComparison comparison)
        {
            return str.StartsWith(value, comparison);
        }

        /// <summary>
        /// Keeps empty entries and surrounding spaces; see Initialize and HeaderColumn for how the
        /// parts are compared.
        /// </summary>
        internal static string[] SplitText(string str, char[] separator)
        {
            return str.Split(separator);
        }

        internal static void WriteFormatPair(IAppResponse response, string format, object arg0, object arg1)
        {
            response.Write(format, arg0, arg1);
        }

        internal static bool MoveNext(IEnumerator enumerator)
        {
            return enumerator.MoveNext();
        }

        internal static void DisposeEnumerator(IDisposable disposable)
        {
            disposable.Dispose();
        }

        internal static StringBuilder CreateEmptyBuilder()
        {
            return new StringBuilder();
        }

        internal static string ConcatFour(string str1, string str2, string str3, string str4)
        {
            return str1 + str2 + str3 + str4;
        }

        /// <summary>
        /// Returns the same builder emptied, so the table writers can reuse one builder for every
        /// cell.
        /// </summary>
        internal static StringBuilder ClearBuilder(StringBuilder builder)
        {
            return builder.Clear();
        }

        internal static StringBuilder AppendText(StringBuilder builder, string value)
        {
            return builder.Append(value);
        }

        internal static string ConcatObjects(object[] values)
        {
            return string.Concat(values);
        }

        internal static string SubstringFrom(string str, int startIndex)
        {
            return str.Substring(startIndex);
        }

        internal static MatchCollection MatchAll(string str, string pattern, RegexOptions options)
        {
            return Regex.Matches(str, pattern, options);
        }

        internal static IEnumerator GetMatchEnumerator(MatchCollection matches)
        {
            return matches.GetEnumerator();
        }

        internal static object GetCurrentItem(IEnumerator enumerator)
        {
            return enumerator.Current;
        }

        internal static string GetCaptureValue(Capture match)
        {
            return match.Value;
        }

        internal static string ConcatObjectsThree(object arg0, object arg1, object arg2)
        {
            // Used to build a composite format placeholder such as "{2}" from a column index.
            return string.Concat(arg0, arg1, arg2);
        }

        internal static StringBuilder InsertText(StringBuilder builder, int startIndex, string value)
        {
            return builder.Insert(startIndex, value);
        }

        internal static StringBuilder AppendObject(StringBuilder builder, object value)
        {
            return builder.Append(value);
        }
    }
}

/*
 * Builds SQL text and record fields for entity queries run through DataAccess, and caches lookups
 * in NamedCache.Current (across calls) and RequestContext.Current (per request). LoadDataSheet is
 * the main path. It calls GetCachedQueryInfo, which runs BuildQueryInfo on a cache miss and
 * returns a ReportTemplate holding the column list and schema rows; it then runs either QueryRows
 * or BuildPagedQuery. Filters become WHERE text through BuildFilterClause, which pairs
 * BuildConditionField (opens a parenthesis) with BuildConditionOperator (closes it), or uses a
 * privilege subquery for Expression conditions. BuildQueryInfo and GetCachedQueryInfo also write
 * SqlBuilder and Filter back into the shared QueryBuilderState, so later steps read what earlier
 * ones stored there.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

using Valranor.Cloud.IO;
using Valranor.Cloud.Toolkit;
using Valranor.Cloud.Toolkit.Data;
using Valranor.Cloud.Toolkit.Query;

/// <summary>
/// Holds no state of its own; every cached result lives in NamedCache.Current or
/// RequestContext.Current, so output can depend on earlier calls in the same request.
/// </summary>
static class SqlQueryBuilder
{
    /// <summary>
    /// Matches a parenthesised operation on two unsigned integer literals, such as "( 3 * 11 )";
    /// BuildPagedQuery uses it to fold arithmetic that is left in the paging template once the page
    /// numbers are filled in.
    /// </summary>
    private static readonly Regex ArithmeticPattern = new Regex ( @"\(\s*\d+\s*[-+*/]\s*\d+\s*\)" );

    /// <summary>
    /// Returns the first field value of the "User" record whose EntityName matches, and caches it
    /// under "__USER-ID:" plus the name so later calls skip the query.
    /// </summary>
    public static string LookupFieldKey ( string entityName )
    {
        if ( string.IsNullOrEmpty ( entityName ) ) throw new ArgumentException ( "EntityName cannot be a null reference" );

        string cacheKey = "__USER-ID:" + entityName;
        object cached;
        // A cached value that is not a string comes back as null through the as cast.
        if ( NamedCache.Current.TryGetItem ( cacheKey, out cached ) ) return cached as string;

        StringBuilder query = new StringBuilder ( "User" );
        // Double quotes are doubled so the name stays inside the quoted literal; a"b becomes
        // "a""b".
        query.AppendFormat ( " WHERE [EntityName] = \"{0}\"", entityName.Replace ( "\"", "\"\"" ) );

        Record record = DataAccess.QuerySingleRecord ( query, "Temp" );

        string key;
        // A missing record or an empty first field both throw, and nothing is cached, so the next
        // call queries again.
        if ( record == null || string.IsNullOrEmpty ( key = record.Fields [ 0 ].Value as string ) ) throw new ArgumentException ( "Invalid user" );

        NamedCache.Current [ cacheKey ] = key;
        return key;
    }

    /// <summary>
    /// Stamps FTS-UserId on the record. The lookup runs first, so an unknown entity throws before
    /// the record is touched; a null or empty Fields array is replaced by a single-field array.
    /// </summary>
    public static void AssignEntityKey ( Record record )
    {
        string userId = SqlQueryBuilder.LookupFieldKey ( record.EntityName );
        if ( record.Fields != null && record.Fields.Length > 0 ) record.SetFieldValue ( "FTS-UserId", userId, true );
        else record.Fields = new[] 
        { 
            new Field () { Key = "FTS-UserId", Value = userId }
        };
    }

    /// <summary>
    /// Unlike AssignEntityKey, this rebuilds the field array. It drops every FTS-UserId entry, so
    /// duplicates collapse into one appended at the end, and it parses a textual
    /// FTS-SecurityCardIds value into filter and join fields.
    /// </summary>
    public static void UpsertKeyField ( Record record )
    {
        Field field = new Field () { Key = "FTS-UserId", Value = SqlQueryBuilder.LookupFieldKey ( record.EntityName ) };
        if ( record.Fields != null && record.Fields.Length > 0 )
        {
            List<Field> fields = new List<Field> ( record.Fields );
            fields.RemoveAll ( item => item.Key == "FTS-UserId" );
            fields.Add ( field );

            // This reads the record before Fields is replaced, so it sees the old value; a
            // non-string value (for example an already parsed Filter) yields null and the fields
            // are kept as they are.
            string seo = record.GetFieldValue ( "FTS-SecurityCardIds" ) as string;
            record.Fields = string.IsNullOrEmpty ( seo ) ? fields.ToArray () : SqlQueryBuilder.ApplyJoinFilterFields ( fields, seo ).ToArray ();
        }
        else
        {
            record.Fields = new[] 
            { 
                field
            };
        }
    }

    /// <summary>
    /// Parses filterText with QueryBuilder.BuildFilter, which fills the joins list, then stores the
    /// parsed Filter under FTS-SecurityCardIds and the joins array under FTS-Privileges. It mutates
    /// and returns the same list it was given.
    /// </summary>
    public static List<Field> ApplyJoinFilterFields ( List<Field> fields, string filterText )
    {
        List<Join> joins = new List<Join> ();
        List<string> expr = new List<string> ();

        Filter filter = QueryBuilder.BuildFilter ( filterText, joins, expr );

        // Removing both security keys first keeps each key to a single entry when the list already
        // carries parsed values.
        fields.RemoveAll ( IsSecurityField );
        fields.Add 
        ( 
            new Field 
            { 
                Key = "FTS-SecurityCardIds", 
                Value = filter 
            } 
        );
        fields.Add
        (
            new Field
            {
                Key = "FTS-Privileges",
                Value = joins.ToArray ()
            }
        );

        return fields;
    }

    /// <summary>
    /// Renders a Filter tree recursively. Each condition is followed by " AND " or " OR ", each
    /// sub-filter is wrapped as "(...) AND", and the trailing operator is trimmed at the end. table
    /// is the quoted prefix, such as "\"Orders\".", used for unqualified field names. Returns null
    /// when nothing was produced, so callers can leave out WHERE.
    /// </summary>
    public static StringBuilder BuildFilterClause ( StringBuilder table, Filter filter, IDictionary<string, string> columns )
    {
        StringBuilder clause = new StringBuilder ();
        // For example, FilterOperator.Or gives "OR", which is joined between the parts.
        string logical = filter.Operator.ToString ().ToUpperInvariant ();
        StringBuilder part, subClause;

        if ( filter.Conditions != null )
        {
            foreach ( Condition condition in filter.Conditions )
            {
                part = null;
                // Expression conditions first try the privilege subquery; a null result
                // (privileges off, denied, or no template) falls back to normal field and operator
                // rendering.
                if ( condition.Operator == ConditionOperator.Expression && ( part = BuildPrivilegeExpression ( table, condition ) ) != null )
                {
                    clause.Append ( part );
                }
                else
                {
                    // BuildConditionField opens a parenthesis that BuildConditionOperator closes,
                    // so the two are always appended together.
                    clause.Append ( BuildConditionField ( table, condition, columns ) );
                    clause.Append ( BuildConditionOperator ( condition ) );
                }
                clause.Append ( ' ' );
                clause.Append ( logical );
                clause.Append ( ' ' );
            }
        }
        if ( filter.SubFilters != null )
        {
            foreach ( Filter subFilter in filter.SubFilters )
            {
                // A sub-filter that renders nothing returns null and is skipped entirely.
                if ( ( subClause = BuildFilterClause ( table, subFilter, columns ) ) != null ) clause.AppendFormat ( "({0}) {1}", subClause, logical );
            }
        }
        if ( clause.Length > 1 )
        {
            // Removes the last operator plus one character. Worked through for two And conditions:
            // "(A = \"1\") AND (B = \"2\") AND " loses its final "AND " and becomes "(A = \"1\")
            // AND (B = \"2\") "; after a sub-filter, the " AND" that follows ") " is removed.
            clause.Remove ( clause.Length - 1 - logical.Length, 1 + logical.Length );
            return clause;
        }
        return null;
    }

    /// <summary>
    /// Produces a privilege subquery for an Expression condition when the current user passes the
    /// SecurityCards check, and remembers the check per request under a key of the form
    /// "[Privileges].[PrivilegeName] = " plus the entity prefix and field.
    /// </summary>
    private static StringBuilder BuildPrivilegeExpression ( StringBuilder table, Condition condition )
    {
        // Once this request key is present, because the SecurityCards template was missing,
        // privilege expressions are skipped for the rest of the request; only its presence is
        // tested.
        if ( RequestContext.Current.Contains ( "__privileges.requestKeys" ) ) return null;

        StringBuilder sb = new StringBuilder ();
        sb.Append ( "[Privileges].[PrivilegeName] = " );

        string fldT = condition.FieldName;
        int dot = fldT.IndexOf ( '.' );

        string entity;
        if ( dot > 0 )
        {
            // The entity keeps its trailing dot; "Orders.[Status]" gives entity "Orders." and
            // field "Status". A name that starts with a dot (index 0) goes to the else branch.
            entity = fldT.Substring ( 0, dot + 1 );
            fldT = fldT.Substring ( dot + 1 ).Trim ( '[', ']', '"' );
        }
        else
        {
            // table already carries the quoted name and trailing dot produced by
            // QuoteIdentifierWithDot.
            entity = table.ToString ();
            fldT = fldT.Trim ( '[', ']', '"' );
        }
        sb.Append ( entity );
        sb.Append ( fldT );

        string key = sb.ToString ();
        int last = entity.Length - 1;
        // Drops the trailing dot so that "Orders." becomes "Orders" before it is put into the
        // templates.
        if ( entity.LastIndexOf ( '.' ) == last ) entity = entity.Substring ( 0, last );

        // A remembered false returns null, so the caller uses plain rendering; a remembered true
        // rebuilds the subquery without running the check again.
        if ( RequestContext.Current.Contains ( key ) )
        {
            if ( !( bool ) RequestContext.Current [ key ] ) return null;
            return BuildPrivilegeQuery ( entity, fldT, condition.Values [ 0 ].ToString () );
        }

        // The SecurityCards template takes :EntityName and :FieldName; a scalar result above zero
        // means access is granted.
        string casT = CommandScripts.LookupCachedValue ( "SecurityCards" );
        if ( string.IsNullOrEmpty ( casT ) )
        {
            RequestContext.Current [ "__privileges.requestKeys" ] = "static" + ".auth_headers_privileges === void";
            return null;
        }

        StringBuilder cq = new StringBuilder ( casT );
        cq.Replace ( ":EntityName", entity );
        cq.Replace ( ":FieldName", fldT );

        bool success = DataAccess.ExecuteScalarInt ( cq ) > 0;
        // Both outcomes are stored, so each entity and field pair is checked at most once per
        // request.
        RequestContext.Current [ key ] = success;
        if ( !success ) return null;

        return BuildPrivilegeQuery ( entity, fldT, condition.Values [ 0 ].ToString () );
    }

    /// <summary>
    /// Fills the Privileges template. The field is double-quoted, and the value is single-quoted
    /// with quotes doubled and "_Permission" removed, so "Read_Permission" becomes 'Read'. A
    /// missing template records a request entry and returns null.
    /// </summary>
    private static StringBuilder BuildPrivilegeQuery ( string entity, string field, string value )
    {
        string privT = CommandScripts.LookupCachedValue ( "Privileges" );
        if ( string.IsNullOrEmpty ( privT ) )
        {
            RequestContext.Current [ "auth_headers_privileges" ] = "auth_headers_privileges";
            return null;
        }

        StringBuilder sb = new StringBuilder ( privT );
        sb.Replace ( ":EntityName", entity );
        sb.Replace ( ":FieldName", '"' + field + '"' );
        sb.Replace ( ":Permission", "'" + value.Replace ( "'", "''" ).Replace ( "_Permission", string.Empty ) + "'" );

        return sb;
    }

    /// <summary>
    /// Returns "(" followed by a column reference. A qualified name "T.[F]" becomes "T.F" with
    /// quotes and brackets trimmed; an EXPR$ name found in cols becomes its mapped expression; any
    /// other name is prefixed with table, so "[Total]" becomes "(\"Orders\".Total".
    /// </summary>
    private static StringBuilder BuildConditionField ( StringBuilder table, Condition cond, IDictionary<string, string> cols )
    {
        StringBuilder sb = new StringBuilder ();
        sb.Append ( '(' );

        int dot;
        if ( ( dot = cond.FieldName.IndexOf ( '.' ) ) > 0 )
        {
            sb.Append ( cond.FieldName.Substring ( 0, dot ).Trim ( '"' ) ).Append ( '.' );
            return sb.Append ( cond.FieldName.Substring ( dot + 1 ).Trim ( '[', ']', '"' ) );
        }

        // The EXPR$ prefix is tested without regard to case, but the lookup in cols uses that
        // dictionary's own key comparison.
        if ( cond.FieldName.StartsWith ( "EXPR$", StringComparison.OrdinalIgnoreCase ) && cols.ContainsKey ( cond.FieldName ) )
        {
            return sb.Append ( cols [ cond.FieldName ] );
        }

        return sb.AppendFormat ( "{0}{1}", table, cond.FieldName.Trim ( '[', ']', '"' ) );
    }

    /// <summary>
    /// Builds the source text of a FROM clause: the quoted entity name, an optional DISTINCT list,
    /// then one join per entry. Each join wraps everything before it in parentheses, so two joins
    /// give "((\"A\" INNER JOIN ...) LEFT JOIN ...)".
    /// </summary>
    public static StringBuilder BuildRecordQuery ( Record record )
    {
        StringBuilder query = new StringBuilder ().Append ( '"' ).Append ( record.EntityName ).Append ( '"' );

        string distinct = record.GetFieldValue ( "FTS-Distinct" ) as string;
        // Asterisks are stripped from the DISTINCT column list.
        if ( !string.IsNullOrEmpty ( distinct ) ) query.AppendFormat ( " DISTINCT {0}", distinct.Replace ( "*", "" ) );

        object joinValue = record.GetFieldValue ( "FTS-Joins" );
        if ( joinValue == null ) return query;

        // A Join[] value is used directly; an object[] value is cast element by element, which
        // throws InvalidCastException on a non-Join element; any other type yields the query
        // without joins.
        Join[] joins = joinValue as Join[];
        if ( joins == null )
        {
            object[] items = joinValue as object[];
            if ( items == null ) return query;

            joins = new Join[ items.Length ];
            for ( int i = 0; i < items.Length; i++ ) joins [ i ] = ( Join ) items [ i ];
        }

        if ( joins.Length > 0 )
        {
            foreach ( Join join in joins )
            {
                string op = null;
                // Operators other than these three leave op null, which AppendFormat writes as
                // empty text.
                switch ( join.Operator )
                {
                    case JoinOperator.Inner: op = "INNER"; break;
                    case JoinOperator.LeftOuter: op = "LEFT"; break;
                    case JoinOperator.RightOuter: op = "RIGHT"; break;
                }
                // These writes change the Join objects themselves. Stripping quotes before
                // re-quoting means a second pass gives the same text.
                join.ToEntity = join.ToEntity.Replace ( " ", "" );
                join.ToAlias = Convert.ToString ( join.ToAlias ).Replace ( " ", "" ).Replace ( "\"", "" );
                join.FromField = _escapeCols ( join.FromField.Replace ( " ", "" ).Replace ( "\"", "" ) );
                join.ToField = _escapeCols ( join.ToField.Replace ( " ", "" ).Replace ( "\"", "" ) );

                // Inserting "(" at the front and closing with ")" nests every earlier join. For
                // example: (\"Orders\" INNER JOIN Customers AS c ON \"Orders\".\"CustId\" =
                // \"c\".\"Id\").
                query.Insert ( 0, '(' );
                query.AppendFormat ( " {0} JOIN {1} AS {2} ON {3} = {4})", op, join.ToEntity, join.ToAlias, join.FromField, join.ToField );
            }
        }

        return query;
    }

    /// <summary>
    /// Quotes a column, splitting at the first dot only: "a.b" becomes "\"a\".\"b\"" and "a.b.c"
    /// becomes "\"a\".\"b.c\"".
    /// </summary>
    private static string _escapeCols ( string naming )
    {
        int dot = naming.IndexOf ( '.' );
        if ( dot < 0 ) return "\"" + naming + "\"";
        return string.Format ( @"""{0}"".""{1}""", naming.Substring ( 0, dot ), naming.Substring ( dot + 1 ) );
    }

    /// <summary>
    /// Builds the query info, then takes one of two paths. The distinct path runs an unordered
    /// query and returns info.Rows unchanged. The normal path fills in a default order, expands
    /// macros, adds the offset LIKE filter, pages when requested, and puts a total count in place
    /// of the types row.
    /// </summary>
    public static DataSheet LoadDataSheet ( QueryBuilderState state )
    {
        ReportTemplate info = GetCachedQueryInfo ( state );
        IDictionary<string, string> cols = new Dictionary<string, string> ();
        string[][] data;

        if ( state.IsDistinct )
        {
            // cols is still empty on this path, because only the non-distinct branch runs
            // MacroExpander, so EXPR$ names are not mapped here.
            data = QueryRows ( state.SqlBuilder, info.Title, cols, state.Filter );

            DataSheet sheet = new DataSheet ();
            sheet.Schema = info.Rows;
            sheet.Data = data;

            return sheet;
        }

        // Rows[0] is the names row, which always has at least the WhereClause entry, so the first
        // column name serves as the fallback order.
        if ( string.IsNullOrEmpty ( info.Description ) ) info.Description = info.Rows [ 0 ] [ 0 ];

        // IsEnabled is set only for "RAW" views in BuildQueryInfo. Other titles go through
        // MacroExpander, whose output map replaces cols and is later read by BuildConditionField
        // for EXPR$ names.
        if ( !info.IsEnabled ) info.Title = MacroExpander.ExpandTemplate ( state.FromClause, info.Title, out cols );

        // GroupClause is used as the ORDER BY text from here on; only text supplied by the caller
        // is normalised, and the default from info.Description is used as is.
        state.GroupClause = string.IsNullOrEmpty ( state.GroupClause ) ? info.Description : NormalizeColumnList ( state.GroupClause );

        if ( !string.IsNullOrEmpty ( state.OffsetClause ) )
        {
            int pos = state.GroupClause.IndexOf ( " IS NOT NULL ", StringComparison.OrdinalIgnoreCase );
            // " IS NOT NULL " is 13 characters, so this cuts that phrase out of the clause before
            // it is used as the LIKE column.
            string fld = pos < 0 ? state.GroupClause : state.GroupClause.Substring ( 0, pos ) + state.GroupClause.Substring ( pos + 13 );

            Filter lf = QueryBuilder.BuildSingleConditionFilter ( fld, ConditionOperator.Like, new object[] { state.OffsetClause } );
            // The offset pattern is ANDed with any existing filter as a new parent Filter, so the
            // existing tree is not changed.
            state.Filter = state.Filter != null
                ? new Filter { Operator = FilterOperator.And, SubFilters = new[] { state.Filter, lf } }
                : lf;
        }

        int total = -1;
        // Paging needs both a page number and a page size; BuildPagedQuery can still return null
        // when its template is missing, and then the unpaged query runs.
        StringBuilder pagedQuery = string.IsNullOrEmpty ( state.HavingClause ) || string.IsNullOrEmpty ( state.LimitClause )
            ? null
            : BuildPagedQuery ( state, info.Title, cols, out total );
         
        data = pagedQuery != null ? DataAccess.QueryStringRows ( pagedQuery, "Temp" ) : QueryRows ( state.SqlBuilder, info.Title, cols, state.Filter, state.GroupClause );
        // total stays -1 unless BuildPagedQuery ran its count query, so the row count of the
        // fetched data is used instead.
        if ( total < 0 ) total = data.Length;

        // The third schema row holds a single element with the total count, in place of the types
        // row.
        string [][] schema = new[]
        {
            info.Rows [ 0 ],
            info.Rows [ 1 ],
            new[] { total.ToString () }
        };

        DataSheet result = new DataSheet ();
        result.Schema = schema;
        result.Data = data;

        return result;
    }

    /// <summary>
    /// Quotes the column part of each comma-separated entry while keeping its prefix and sort
    /// direction. "Orders.Name DESC, Total" becomes "Orders.\"Name\" DESC, \"Total\"": the prefix
    /// up to the first dot loses its double quotes, the rest is trimmed and quoted.
    /// </summary>
    public static string NormalizeColumnList ( string columns )
    {
        string[] parts = columns.Split ( new[] { ',' } );

        for ( int i = 0; i < parts.Length; i++ )
        {
            string part = parts [ i ].Trim ();

            int start = part.IndexOf ( '.' ) + 1;
            int end = part.Length;

            string direction = "";

            // The direction keeps its leading space and original case, because it is cut at the
            // last space.
            if ( part.EndsWith ( " ASC", StringComparison.OrdinalIgnoreCase ) || part.EndsWith ( " DESC", StringComparison.OrdinalIgnoreCase ) )
            {
                end = part.LastIndexOf ( ' ' );
                direction = part.Substring ( end );
            }

            parts [ i ] = string.Concat
            (
                part.Substring ( 0, start ).Replace ( "\"", "" ),
                '"', part.Substring ( start, end - start ).Trim ( ' ', '[', ']', '"' ), '"',
                direction
            );
        }

        return String.Join ( ", ", parts );
    }

    /// <summary>
    /// Copies the cached profile array into a new list before overwriting slot 0 with entityName,
    /// so the cached array is left unchanged.
    /// </summary>
    public static List<string> GetFieldNameList ( string entityName )
    {
        List<string> names = new List<string> ( GetEntityKeyInfo ( entityName ) );
        names [ 0 ] = entityName;

        return names;
    }

    /// <summary>
    /// Returns the first three field values of the matching "User" record, cached under
    /// "__profile:" plus the name. The record must exist and hold at least three fields, or
    /// indexing throws.
    /// </summary>
    public static string[] GetEntityKeyInfo ( string entityName )
    {
        string cacheKey = "__profile:" + entityName;
        object cached;
        if ( NamedCache.Current.TryGetItem ( cacheKey, out cached ) ) return cached as string[];

        StringBuilder query = new StringBuilder ( "User" );
        query.AppendFormat ( " WHERE [EntityName] = \"{0}\"", ( entityName ?? string.Empty ).Replace ( "\"", "\"\"" ) );

        Record record = DataAccess.QuerySingleRecord ( query, "Temp" );
        string[] info = new[]
        {
            record.Fields [ 0 ].Value as string,
            record.Fields [ 1 ].Value as string,
            record.Fields [ 2 ].Value as string
        };

        NamedCache.Current [ cacheKey ] = info;
        return info;
    }

    /// <summary>
    /// Renders the operator and value, then closes the parenthesis opened by BuildConditionField.
    /// Server values are resolved first. Values become double-quoted literals with quotes doubled.
    /// With IsNot, each operator maps to its inverse, so GreaterThan gives "&lt;=". Operators that
    /// are not handled return an empty builder.
    /// </summary>
    private static StringBuilder BuildConditionOperator ( Condition cond )
    {
        StringBuilder sb = new StringBuilder ();
        if ( cond.ServerValue != ConditionServerValue.None )
        {
            // ApplyServerValue writes into cond.Values, so the Condition keeps the resolved value
            // after this call.
            ApplyServerValue ( cond );
        }
        if ( !cond.IsNot )
        {
            switch ( cond.Operator )
            {
                case ConditionOperator.Equal:
                    return sb.AppendFormat ( " = \"{0}\")", cond.Values [ 0 ].ToString ().Replace ( "\"", "\"\"" ) );
                case ConditionOperator.IsTrue:
                    return sb.Append ( " = True)" );
                case ConditionOperator.IsFalse:
                    return sb.Append ( " = False)" );
                case ConditionOperator.GreaterThanEqual:
                    return sb.AppendFormat ( " >= \"{0}\")", cond.Values [ 0 ].ToString ().Replace ( "\"", "\"\"" ) );
                case ConditionOperator.GreaterThan:
                    return sb.AppendFormat ( " > \"{0}\")", cond.Values [ 0 ].ToString ().Replace ( "\"", "\"\"" ) );
                case ConditionOperator.LessThanEqual:
                    return sb.AppendFormat ( " <= \"{0}\")", cond.Values [ 0 ].ToString ().Replace ( "\"", "\"\"" ) );
                case ConditionOperator.LessThan:
                    return sb.AppendFormat ( " < \"{0}\")", cond.Values [ 0 ].ToString ().Replace ( "\"", "\"\"" ) );
                case ConditionOperator.Like:
                    // Like and Contains decode HTML entities before doubling quotes, so "&quot;"
                    // ends up escaped; Contains also wraps the value in % signs.
                    return sb.AppendFormat ( " LIKE \"{0}\")", DecodeEntities ( cond.Values [ 0 ].ToString () ).Replace ( "\"", "\"\"" ) );
                case ConditionOperator.Contains:
                    return sb.AppendFormat ( " LIKE \"%{0}%\")", DecodeEntities ( cond.Values [ 0 ].ToString () ).Replace ( "\"", "\"\"" ) );
                case ConditionOperator.Between:
                    return sb.AppendFormat ( " BETWEEN \"{0}\" AND \"{1}\")", cond.Values [ 0 ].ToString ().Replace ( "\"", "\"\"" ), cond.Values [ 1 ].ToString ().Replace ( "\"", "\"\"" ) );
                case ConditionOperator.ChildOf:
                    // ChildOf expands to the ids of every descendant record, via
                    // BuildHierarchyList.
                    return sb.AppendFormat ( " IN {0})", BuildHierarchyList ( cond.Values ) );
                case ConditionOperator.Expression:
                    // The Expression value is written without quotes, and here quotes are doubled
                    // before decoding, the reverse of the Like order.
                    return sb.AppendFormat ( " = {0})", DecodeEntities ( cond.Values [ 0 ].ToString ().Replace ( "\"", "\"\"" ) ) );
                case ConditionOperator.In:
                    return sb.AppendFormat ( " IN {0})", BuildValueList ( cond.Values ) );
                case ConditionOperator.IsNull:
                    return sb.Append ( " IS NULL)" );
                case ConditionOperator.IsGreaterThan:
                    return sb.AppendFormat ( " > \"{0}\")", cond.Values [ 0 ].ToString ().Replace ( "\"", "\"\"" ) );
                case ConditionOperator.IsLessThan:
                    return sb.AppendFormat ( " < \"{0}\")", cond.Values [ 0 ].ToString ().Replace ( "\"", "\"\"" ) );
                case ConditionOperator.IsLessEqual:
                    return sb.AppendFormat ( " <= \"{0}\")", cond.Values [ 0 ].ToString ().Replace ( "\"", "\"\"" ) );
                default:
                    return sb;
            }
        }
        // Negated forms: each comparison maps to its inverse, and IsNull becomes IS NOT NULL.
        switch ( cond.Operator )
        {
            case ConditionOperator.Equal:
                return sb.AppendFormat ( " <> \"{0}\")", cond.Values [ 0 ].ToString ().Replace ( "\"", "\"\"" ) );
            case ConditionOperator.IsTrue:
                return sb.Append ( " <> True)" );
            case ConditionOperator.IsFalse:
                return sb.Append ( " <> False)" );
            case ConditionOperator.GreaterThanEqual:
                return sb.AppendFormat ( " < \"{0}\")", cond.Values [ 0 ].ToString ().Replace ( "\"", "\"\"" ) );
            case ConditionOperator.GreaterThan:
                return sb.AppendFormat ( " <= \"{0}\")", cond.Values [ 0 ].ToString ().Replace ( "\"", "\"\"" ) );
            case ConditionOperator.LessThanEqual:
                return sb.AppendFormat ( " > \"{0}\")", cond.Values [ 0 ].ToString ().Replace ( "\"", "\"\"" ) );
            case ConditionOperator.LessThan:
                return sb.AppendFormat ( " >= \"{0}\")", cond.Values [ 0 ].ToString ().Replace ( "\"", "\"\"" ) );
            case ConditionOperator.Like:
                return sb.AppendFormat ( " NOT LIKE \"{0}\")", DecodeEntities ( cond.Values [ 0 ].ToString () ).Replace ( "\"", "\"\"" ) );
            case ConditionOperator.Contains:
                return sb.AppendFormat ( " NOT LIKE \"%{0}%\")", DecodeEntities ( cond.Values [ 0 ].ToString () ).Replace ( "\"", "\"\"" ) );
            case ConditionOperator.Between:
                return sb.AppendFormat ( " NOT BETWEEN \"{0}\" AND \"{1}\")", cond.Values [ 0 ].ToString ().Replace ( "\"", "\"\"" ), cond.Values [ 1 ].ToString ().Replace ( "\"", "\"\"" ) );
            case ConditionOperator.ChildOf:
                return sb.AppendFormat ( " NOT IN {0})", BuildHierarchyList ( cond.Values ) );
            case ConditionOperator.Expression:
                return sb.AppendFormat ( " <> {0})", DecodeEntities ( cond.Values [ 0 ].ToString ().Replace ( "\"", "\"\"" ) ) );
            case ConditionOperator.In:
                return sb.AppendFormat ( " NOT IN {0})", BuildValueList ( cond.Values ) );
            case ConditionOperator.IsNull:
                return sb.Append ( " IS NOT NULL)" );
            case ConditionOperator.IsGreaterThan:
                return sb.AppendFormat ( " <= \"{0}\")", cond.Values [ 0 ].ToString ().Replace ( "\"", "\"\"" ) );
            case ConditionOperator.IsLessThan:
                return sb.AppendFormat ( " >= \"{0}\")", cond.Values [ 0 ].ToString ().Replace ( "\"", "\"\"" ) );
            case ConditionOperator.IsLessEqual:
                return sb.AppendFormat ( " > \"{0}\")", cond.Values [ 0 ].ToString ().Replace ( "\"", "\"\"" ) );
        }
        return sb;
    }

    /// <summary>
    /// Replaces six named entities. &amp;amp; is decoded after &amp;lt; and &amp;gt;, so
    /// "&amp;amp;lt;" becomes "&amp;lt;" rather than "&lt;".
    /// </summary>
    private static string DecodeEntities ( string text )
    {
        StringBuilder decoded = new StringBuilder ( text );
        return decoded.Replace ( "&gt;", "\u003e" ).Replace ( "&lt;", "\u003c" ).Replace ( "&amp;", "&" ).Replace ( "&apos;", "'" ).Replace ( "&quot;", "\"" ).Replace ( "&nbsp;", " " ).ToString ();
    }

    private static void ApplyServerValue ( Condition cond )
    {
        int index;

        if ( cond.Values == null || cond.Values.Length == 0 )
        {
            cond.Values = new object [ 1 ];
            index = 0;
        }
        else
        {
            index = -1;
            for ( int i = 0; i < cond.Values.Length; i++ )
            {
                string text = cond.Values [ i ] as string;
                if ( "@now".Equals ( text, StringComparison.OrdinalIgnoreCase ) )
                {
                    index = i;
                    break;
                }
            }
            if ( index < 0 ) return;
        }

        switch ( cond.ServerValue )
        {
            case ConditionServerValue.CurrentUser:
                cond.Values [ index ] = RequestContext.Current.FolderPath;
                break;
            case ConditionServerValue.CurrentDepartment:
                cond.Values [ index ] = RequestContext.Current.SettingValue;
                break;
            case ConditionServerValue.CurrentDomain:
                cond.Values [ index ] = RequestContext.Current.CacheName;
                break;
            case ConditionServerValue.CurrentDateTime:
            case ConditionServerValue.CurrentDate:
                DateTime baseTime = ( cond.ServerValue == ConditionServerValue.CurrentDate )
                    ? DateTime.UtcNow.Date
                    : DateTime.UtcNow;
                // The optional offset is the element right after the chosen slot, read only if it
                // exists and is a string.
                string offset = cond.Values.Length >= index + 2 ? cond.Values [ index + 1 ] as string : null;
                if ( offset == null )
                {
                    cond.Values [ index ] = baseTime;
                    break;
                }

                // Quotes are removed and letters upper-cased, so "'-7d'" becomes "-7D": amount -7
                // and unit 'D', giving seven days earlier. M is minutes, O months, Y years, H
                // hours, S seconds. A number that does not parse, or an unknown unit, keeps the
                // base time.
                offset = offset.Replace ( "'", "" ).ToUpperInvariant ();
                int amount;
                if ( !int.TryParse ( offset.Substring ( 0, offset.Length - 1 ), out amount ) )
                {
                    cond.Values [ index ] = baseTime;
                    break;
                }

                char unit = offset [ offset.Length - 1 ];
                switch ( unit )
                {
                    case 'M':
                        cond.Values [ index ] = baseTime.AddMinutes ( amount );
                        break;
                    case 'Y':
                        cond.Values [ index ] = baseTime.AddYears ( amount );
                        break;
                    case 'D':
                        cond.Values [ index ] = baseTime.AddDays ( amount );
                        break;
                    case 'H':
                        cond.Values [ index ] = baseTime.AddHours ( amount );
                        break;
                    case 'S':
                        cond.Values [ index ] = baseTime.AddSeconds ( amount );
                        break;
                    case 'O':
                        cond.Values [ index ] = baseTime.AddMonths ( amount );
                        break;
                    default:
                        cond.Values [ index ] = baseTime;
                        break;
                }
                break;
        }
    }

    /// <summary>
    /// Expects values as entity, field and parent id. It collects every descendant id recursively
    /// and renders them as an IN list; the parent itself is not included, and no children gives
    /// "(NULL)".
    /// </summary>
    private static StringBuilder BuildHierarchyList ( object[] values )
    {
        if ( values.Length < 3 ) throw new ArgumentException ( "A hierarchy condition needs an entity, a field and a record id" );

        string entity = Convert.ToString ( values [ 0 ] );
        string field = Convert.ToString ( values [ 1 ] );
        // For example, entity "Task" with field "TaskId" throws before any query runs.
        if ( field.Equals ( entity + "Id", StringComparison.OrdinalIgnoreCase ) ) throw new ArgumentException ( "The field `" + field + "' cannot be used for a hierarchy query" );

        string id = Convert.ToString ( values [ 2 ] );
        List<string> ids = new List<string> ();
        CollectChildIds ( entity, field, id, ids );

        return BuildValueList ( ids.ToArray () );
    }

    /// <summary>
    /// Skips nulls and quotes each value with quotes doubled: {"a", null, "b\"c"} gives ("a",
    /// "b""c"). An empty input gives (NULL), so the IN clause stays syntactically complete.
    /// </summary>
    private static StringBuilder BuildValueList ( IEnumerable<object> values )
    {
        StringBuilder list = new StringBuilder ();
        foreach ( object value in values )
        {
            if ( value != null ) list.AppendFormat ( "\"{0}\", ", value.ToString ().Replace ( "\"", "\"\"" ) );
        }

        if ( list.Length > 0 )
            list.Remove ( list.Length - 2, 2 );
        else
            list.Append ( "NULL" );

        list.Insert ( 0, '(' );
        list.Append ( ')' );

        return list;
    }

    /// <summary>
    /// Walks the tree depth first, querying the Id of each record whose field equals parentId and
    /// recursing on each result.
    /// </summary>
    private static void CollectChildIds ( string entity, string field, string parentId, List<string> ids )
    {
        StringBuilder query = new StringBuilder ();
        // Closing brackets are doubled in identifiers and single quotes doubled in the id literal;
        // a null parent id is treated as empty text.
        query.AppendFormat ( "SELECT [{0}].[Id] FROM [{0}] WHERE [{0}].[{1}] = '{2}'", entity.Replace ( "]", "]]" ), field.Replace ( "]", "]]" ), ( parentId ?? string.Empty ).Replace ( "'", "''" ) );

        foreach ( Record record in DataAccess.QueryRecords ( query, entity ) )
        {
            string id = record.Fields [ 0 ].Value as string;

            // An id already collected throws, so a cycle ends with an exception rather than
            // endless recursion.
            if ( ids.Contains ( id ) ) throw new ArgumentException ( "Circular reference detected for entity (`" + entity + "') when attempting to query by `" + field + "' field (" + id + "), the query is cancelled!" );

            ids.Add ( id );
            CollectChildIds ( entity, field, id, ids );
        }
    }

    /// <summary>
    /// Caches the ReportTemplate per request under "query|select|order". On a hit it applies again
    /// the SqlBuilder and preconfigured join filter that BuildQueryInfo stored, so a later call
    /// with a new state gets the same source and filter.
    /// </summary>
    private static ReportTemplate GetCachedQueryInfo ( QueryBuilderState state )
    {
        string cacheKey = String.Join ( "|", "query", state.SelectClause, state.OrderClause );
        if ( RequestContext.Current.Contains ( cacheKey ) )
        {
            if ( RequestContext.Current.Contains ( cacheKey + "-SQL-SELECT" ) ) state.SqlBuilder = RequestContext.Current [ cacheKey + "-SQL-SELECT" ] as StringBuilder;
            if ( RequestContext.Current.Contains ( cacheKey + "-SQL-FILTER" ) )
            {
                Filter ff = ( Filter ) RequestContext.Current [ cacheKey + "-SQL-FILTER" ];
                // The cached filter is ANDed with the state's filter through a new parent Filter.
                state.Filter = state.Filter != null ? new Filter { Operator = FilterOperator.And, SubFilters = new[] { state.Filter, ff } } : ff;
            }
            return RequestContext.Current [ cacheKey ] as ReportTemplate;
        }

        ReportTemplate info = BuildQueryInfo ( state, cacheKey );
        RequestContext.Current [ cacheKey ] = info;

        return info;
    }

    /// <summary>
    /// Always rebuilds under a "count|" key. Its "-SQL-SELECT" and "-SQL-FILTER" entries use that
    /// key too, so GetCachedQueryInfo never reads them.
    /// </summary>
    public static ReportTemplate GetQueryInfo ( QueryBuilderState state )
    {
        string cacheKey = String.Join ( "|", "count", state.SelectClause, state.OrderClause );
        ReportTemplate info = BuildQueryInfo ( state, cacheKey );
        RequestContext.Current [ cacheKey ] = info;

        return info;
    }

    /// <summary>
    /// Loads the Resource records for state.SelectClause, with OrderClause choosing the subset or
    /// Model view. It builds the SELECT list in Title, key columns in Category, and Rows as names,
    /// labels and types, each ending with WhereClause. Description, Notes, Owner and CreatedBy
    /// carry Model settings, and attachments put an expression in Owner.
    /// </summary>
    private static ReportTemplate BuildQueryInfo ( QueryBuilderState state, string cacheKey )
    {
        // Columns named here are replaced by a '*' literal in the SELECT list; both cascading
        // modes also mask EntityName.
        IList<string> secured = RecordQueries.GetDistinctNames ( state.SelectClause, "SECURED" );
        if ( "CASCADING_DELETE".Equals ( state.FromClause, StringComparison.OrdinalIgnoreCase ) || "CASCADING_UPDATE".Equals ( state.FromClause, StringComparison.OrdinalIgnoreCase ) )
        {
            secured.Add ( "EntityName" );
        }

        ReportTemplate info = new ReportTemplate ();
        IList<string> names = new List<string> ();
        IList<string> labels = new List<string> ();
        IList<string> types = new List<string> ();

        StringBuilder query = new StringBuilder ( "Resource" );
        query.AppendFormat ( " WHERE [Submodels].[Id] = '{0}'", ( state.SelectClause ?? string.Empty ).Replace ( "'", "''" ) );

        bool attachments = false;
        // BASE_RECORD drops FTS- fields, ATTACHMENT keeps only FTS-Attachments, USERINFO keeps the
        // user id and alias, RAW keeps all fields and skips key and text handling, and any other
        // value names a Model view.
        switch ( state.OrderClause )
        {
            case "BASE_RECORD":
                query.Append ( " AND [Resource].[Name] NOT LIKE 'FTS-%'" );
                break;
            case "ATTACHMENT":
                query.Append ( " AND [Resource].[Name] = 'FTS-Attachments'" );
                attachments = true;
                break;
            case "USERINFO":
                query.Append ( " AND [Resource].[Name] IN ('FTS-UserId', 'FTS-UserAlias')" );
                break;
            case "RAW":
                query.Append ( " ORDER BY [Resource].[Name]" );
                info.IsEnabled = true;
                break;
            default:
                StringBuilder modelQuery = new StringBuilder ( "SELECT * FROM [Model]" );
                modelQuery.AppendFormat ( " WHERE [Model].[Entity] = '{0}' AND [Model].[View] = '{1}'", ( state.SelectClause ?? string.Empty ).Replace ( "'", "''" ), state.OrderClause.Replace ( "'", "''" ) );

                Record rcd = DataAccess.QuerySingleRecord ( modelQuery, "Temp" );
                // An unknown entity and view pair throws before any resources are queried.
                if ( rcd == null ) throw new ArgumentException ( "Invalid entity name" );

                string required = rcd.GetFieldValue ( "FTS-RequiredFields" ) as string;
                if ( string.IsNullOrEmpty ( required ) )
                {
                    query.Append ( " ORDER BY [Resource].[Name]" );
                }
                else
                {
                    // "|A|B|" gives IN ('A','B') ORDER BY Switch([Resource].[Name] = 'A', 0,
                    // [Resource].[Name] = 'B', 1, True, 999), [Resource].[Name], so required
                    // fields come first in the listed order, then the rest by name.
                    string[] requiredNames = required.Trim ( '|' ).Split ( '|' );
                    query.Append ( " AND [Resource].[Name] IN (" );
                    StringBuilder order = new StringBuilder ( " ORDER BY Switch(" );
                    for ( int i = 0; i < requiredNames.Length; i++ )
                    {
                        query.AppendFormat ( "'{0}',", requiredNames [ i ].Replace ( "'", "''" ) );
                        order.AppendFormat ( "[Resource].[Name] = '{0}', {1}, ", requiredNames [ i ].Replace ( "'", "''" ), i );
                    }
                    // Removes the trailing comma left after the last name.
                    query.Remove ( query.Length - 1, 1 );
                    query.Append ( ")" );
                    order.Append ( "True, 999)" );
                    query.Append ( order );
                    query.Append ( ", [Resource].[Name]" );
                }

                // Description later serves as the default ORDER BY column in LoadDataSheet.
                info.Description = rcd.GetFieldValue ( "FTS-WhereField" ) as string;
                info.Notes = rcd.GetFieldValue ( "FTS-CustomWhere" ) as string;
                info.Owner = rcd.GetFieldValue ( "FTS-GroupByFields" ) as string;
                info.CreatedBy = Convert.ToBoolean ( rcd.GetFieldValue ( "FTS-HasSecurityCards" ) ) ? "Objects" : null;

                // Preconfigured joins are parsed like ApplyJoinFilterFields. A temporary record
                // lets BuildRecordQuery render the FROM source, the filter is ANDed into state,
                // and both are stored under suffixed keys so GetCachedQueryInfo can apply them
                // again on a cache hit.
                string pjoins = rcd.GetFieldValue ( "FTS-PreconfiguredJoins" ) as string;
                if ( !string.IsNullOrEmpty ( pjoins ) )
                {
                    List<Join> joins = new List<Join> ();
                    List<string> expr = new List<string> ();

                    Filter filter = QueryBuilder.BuildFilter ( pjoins, joins, expr );
                    Record rec = new Record ();
                    rec.EntityName = state.FromClause;
                    rec.Fields = (new[] {
                        new Field { Key = "FTS-SecurityCardIds", Value = filter },
                        new Field { Key = "FTS-Joins", Value = joins.ToArray () }
                    });
                    state.SqlBuilder = BuildRecordQuery ( rec );

                    state.Filter = state.Filter != null ? new Filter { Operator = FilterOperator.And, SubFilters = new[] { state.Filter, filter } } : filter;
                    RequestContext.Current [ cacheKey + "-SQL-SELECT" ] = state.SqlBuilder;
                    RequestContext.Current [ cacheKey + "-SQL-FILTER" ] = filter;
                }
                break;
        }

        StringBuilder select = new StringBuilder ();
        StringBuilder keys = new StringBuilder ();
        StringBuilder attachmentData = new StringBuilder ( "HiddenField" );
        StringBuilder labelText = new StringBuilder ();

        Record[] res = DataAccess.QueryRecords ( query, "Temp" );
        foreach ( Record resource in res )
        {
            string name = ( string ) resource.GetFieldValue ( "FTS-Name" );
            string label = ( string ) resource.GetFieldValue ( "FTS-Label" );
            string type = ( string ) resource.GetFieldValue ( "FTS-Type" );
            bool isKey = false;

            if ( !info.IsEnabled )
            {
                // Text-like types are wrapped in LCase(...), and that wrapped form is what the key
                // list, names row and SELECT list receive.
                if ( "TEXT".Equals ( type, StringComparison.OrdinalIgnoreCase ) || "LONG TEXT".Equals ( type, StringComparison.OrdinalIgnoreCase ) || "MEMO".Equals ( type, StringComparison.OrdinalIgnoreCase ) || "NOTE".Equals ( type, StringComparison.OrdinalIgnoreCase ) )
                    name = "LCase(" + name + ")";

                // The first data key becomes the default order column when the Model gave none;
                // key and hidden columns both go into the comma list stored in Category.
                if ( Convert.ToBoolean ( resource.GetFieldValue ( "FTS-IsDataKey" ) ) )
                {
                    if ( string.IsNullOrEmpty ( info.Description ) ) info.Description = name;
                    keys.Append ( name );
                    keys.Append ( ',' );
                    isKey = true;
                }
                else if ( Convert.ToBoolean ( resource.GetFieldValue ( "FTS-IsHidden" ) ) )
                {
                    keys.Append ( name );
                    keys.Append ( ',' );
                }
            }

            names.Add ( name );
            labels.Add ( label );
            types.Add ( type );

            // Names starting with SecurityCards are written verbatim, secured names are masked as
            // '*' AS [name], and all others are qualified with the FromClause table.
            if ( name.StartsWith ( "SecurityCards", StringComparison.Ordinal ) )
            {
                select.Append ( name );
            }
            else if ( secured.Contains ( name ) )
            {
                select.AppendFormat ( "'*' AS [{0}]", name );
            }
            else
            {
                select.AppendFormat ( "[{0}].[{1}]", state.FromClause, name );
            }
            select.Append ( ',' );

            // For attachments, the key column is cut to text with Left(CStr(...)), and other
            // columns are appended as " || 'Label: ' || ..." with the label's quotes doubled and
            // line breaks turned into spaces.
            if ( attachments )
            {
                string ff = "LONG TEXT".Equals ( type, StringComparison.OrdinalIgnoreCase ) ? "MAX" : "";
                if ( isKey )
                {
                    attachmentData.AppendFormat ( "Left(CStr([{0}]), {1})", name, ff );
                }
                else
                {
                    attachmentData.AppendFormat ( " || '{2}: ' || Left(Coalesce(CStr([{0}]), ''), {1})", name, ff, labelText.Clear ().Append ( label ).Replace ( "'", "''" ).Replace ( "\r", " " ).Replace ( "\n", " " ) );
                }
            }
        }

        // WhereClause follows the trailing comma directly, so it supplies the last column; with no
        // resources it becomes the whole list. It is also added to each schema row below, so the
        // schema keeps one entry per column.
        info.Title = select.Length > 0 ? select.Append ( state.WhereClause ).ToString () : state.WhereClause;
        if ( attachments )
        {
            info.Owner = attachmentData.Append ( " AS AttData" ).ToString();
        }

        if ( keys.Length > 0 )
        {
            info.Category = keys.Remove ( keys.Length - 1, 1 ).ToString ();
        }

        names.Add ( state.WhereClause );
        labels.Add ( state.WhereClause );
        types.Add ( state.WhereClause );

        info.Rows = new[]
        {
            names.ToArray (),
            labels.ToArray (),
            types.ToArray ()
        };

        return info;
    }

    /// <summary>
    /// Returns null when the AttachmentDataQuery template is missing. Otherwise it counts the rows
    /// matching the same source and WHERE into total, fills page placeholders, folds arithmetic,
    /// then fills the column, source, filter and order placeholders. If the page lies wholly past
    /// the end, it returns an empty-result query instead.
    /// </summary>
    public static StringBuilder BuildPagedQuery ( QueryBuilderState state, string columns, IDictionary<string, string> columnMap, out int total )
    {
        total = -1;

        string template = CommandScripts.LookupCachedValue ( "AttachmentDataQuery" );
        if ( string.IsNullOrEmpty ( template ) ) return null;

        // The filter is rendered before the page values are parsed, with the table prefix built
        // from FromClause.
        StringBuilder param = state.Filter == null ? null : BuildFilterClause ( QuoteIdentifierWithDot ( state.FromClause ), state.Filter, columnMap );

        int pageNo;
        if ( !int.TryParse ( state.HavingClause, out pageNo ) ) throw new ArgumentException ( "Invalid page number" );

        int pageSize;
        if ( !int.TryParse ( state.LimitClause, out pageSize ) ) throw new ArgumentException ( "Invalid page size" );

        StringBuilder countQuery = new StringBuilder ();
        countQuery.Append ( "SELECT COUNT(*) FROM " );
        countQuery.Append ( state.SqlBuilder );

        if ( param != null )
        {
            countQuery.Append ( " WHERE " );
            countQuery.Append ( param );
        }

        countQuery.Append ( " AS Temp" );
        total = DataAccess.ExecuteScalarInt ( countQuery );

        // With pageNo 3 and pageSize 10, rowLimit is 33. A total of 25 leaves 8 missing, fewer
        // than 13, so :PageMore becomes "8". A total of 15 leaves 18 missing, so the empty query
        // is returned. Otherwise the :PageMore token is left as it is.
        int rowLimit = pageNo * ( pageSize + 1 );
        string pageMore = ":PageMore";
        if ( rowLimit > total )
        {
            int missing = rowLimit - total;
            if ( missing >= pageSize + pageNo )
            {
                countQuery.Clear ();
                countQuery.Append ( "SELECT " );
                countQuery.Append ( columns );
                countQuery.Append ( " FROM " );
                countQuery.Append ( state.SqlBuilder );
                // "WHERE 1 = 0" keeps the same columns but returns no rows, while total still
                // holds the real count.
                countQuery.Append ( " WHERE 1 = 0 AS Temp" );

                return countQuery;
            }
            else pageMore = missing.ToString ();
        }

        StringBuilder paged = new StringBuilder ();
        paged.Append ( template );
        paged.Replace ( ":PageNo", state.HavingClause );
        paged.Replace ( ":PageSize", state.LimitClause );
        paged.Replace ( ":PageMore", pageMore );

        // Folding repeats until no match remains, so nested sums resolve from the inside out:
        // "((2+1) * 11)" becomes "(3 * 11)" and then "33". Each Replace changes every identical
        // occurrence.
        MatchCollection matches = ArithmeticPattern.Matches ( paged.ToString () );
        while ( matches.Count > 0 )
        {
            foreach ( Match match in matches )
            {
                paged.Replace ( match.Value, EvaluateArithmetic ( match.Value ) );
            }
            matches = ArithmeticPattern.Matches ( paged.ToString () );
        }

        // Column and SQL text are put in only after folding, so arithmetic-looking text inside
        // them is never evaluated.
        paged.Replace ( ":Attachments", columns );
        paged.Replace ( ":ExtraFields", StripPrefixedColumns ( columns ) );
        paged.Replace ( ":Model.Children.SELECT", state.SqlBuilder.ToString () );
        paged.Replace ( ":Model.Children.WHERE", param != null ? "WHERE " + param : string.Empty );

        string orderField, orderDir, reverseDir;
        // GroupClause must be set here; LoadDataSheet always assigns it. reverseDir is the
        // opposite order: DESC gives an empty suffix, and ASC or no suffix gives " DESC".
        if ( state.GroupClause.EndsWith ( " DESC", StringComparison.OrdinalIgnoreCase ) )
        {
            orderField = state.GroupClause.Substring ( 0, state.GroupClause.Length - 5 );
            orderDir = " DESC";
            reverseDir = String.Empty;
        }
        else if ( state.GroupClause.EndsWith ( " ASC", StringComparison.OrdinalIgnoreCase ) )
        {
            orderField = state.GroupClause.Substring ( 0, state.GroupClause.Length - 4 );
            orderDir = " ASC";
            reverseDir = " DESC";
        }
        else
        {
            orderField = state.GroupClause;
            orderDir = "";
            reverseDir = " DESC";
        }

        paged.Replace ( ":Order.DESC", orderField + reverseDir );
        // :Order.NAME receives the column's full expression from the SELECT list, not its alias,
        // with the original direction.
        paged.Replace ( ":Order.NAME", FindOrderExpression ( columns, orderField ) + orderDir );
        paged.Replace ( ":ORDER.COND", state.GroupClause );
        paged.Append ( " AS Temp" );

        return paged;
    }

    /// <summary>
    /// Turns "[Orders]" into "\"Orders\".", ready to prefix an unqualified column name.
    /// </summary>
    public static StringBuilder QuoteIdentifierWithDot ( string name )
    {
        StringBuilder sb = new StringBuilder ();
        sb.Append ( '"' );
        sb.Append ( name.Trim ( '[', ']', '"' ) );
        sb.Append ( "\"." );

        return sb;
    }

    /// <summary>
    /// Removes every parenthesised span, then removes each comma-separated entry's text up to its
    /// last dot, working right to left so indexes from the unchanged string stay valid in result.
    /// "[T].[A],LCase([T].[B])" first becomes "[T].[A],LCase" and then "[A],LCase".
    /// </summary>
    private static string StripPrefixedColumns ( string columns )
    {
        int length;
        char [] chars = new char [ length = columns.Length ];
        int count = 0, depth = 0;
        for ( int i = 0; i < length; i++ )
        {
            char current;
            switch ( current = columns [ i ] )
            {
                case '(':
                    depth++;
                    break;
                case ')':
                    depth--;
                    break;
                default:
                    if ( depth == 0 )
                    {
                        chars [ count ] = current;
                        count++;
                    }
                    break;
            }
        }

        columns = new string ( chars, 0, count );
        StringBuilder result = new StringBuilder ( columns );

        int prefix = columns.LastIndexOf ( "Privileges.", StringComparison.OrdinalIgnoreCase );
        int dot = columns.LastIndexOf ( '.' );

        int end = ( prefix > dot ? prefix + 3 : dot );
        while ( end > -1 )
        {
            int comma = columns.LastIndexOf ( ',', end );
            // Removes the characters from just after the comma through the dot; a comma at index
            // 0, or none at all, ends the scan.
            result.Remove ( comma + 1, end - comma );
            if ( comma < 1 ) break;

            prefix = columns.LastIndexOf ( "Privileges.", comma - 1, StringComparison.OrdinalIgnoreCase );
            dot = columns.LastIndexOf ( '.', comma - 1 );
            end = ( prefix > dot ? prefix + 3 : dot );
        }

        return result.ToString ();
    }

    /// <summary>
    /// Finds "[field" in the column list and returns the parenthesised expression just before it,
    /// or the field itself if it is not found. In "[T].[A],Left(x) AS [B]" with field "B", the scan
    /// goes back from ")" until the parentheses balance, then cuts from the preceding comma, giving
    /// "Left(x)".
    /// </summary>
    private static string FindOrderExpression ( string columns, string field )
    {
        int pos = columns.IndexOf ( "[" + field.Trim ( '[', ']', '"' ), StringComparison.OrdinalIgnoreCase );
        if ( pos < 0 ) return field;

        int close = columns.LastIndexOf ( ')', pos - 1 );
        int start = close;

        int depth = 0;
        for ( int i = close; i >= 0; i-- )
        {
            switch ( columns [ i ] )
            {
                case ')':
                    depth--;
                    break;
                case '(':
                    depth++;
                    break;
            }
            start--;

            if ( depth == 0 )
            {
                break;
            }
        }

        int comma = start < 0 ? -1 : columns.LastIndexOf ( ',', start );
        return columns.Substring ( comma + 1, close - comma );
    }

    /// <summary>
    /// Builds SELECT columns FROM source, adds WHERE only when the filter renders something and
    /// ORDER BY only when order is given, then runs the query as rows of strings.
    /// </summary>
    private static string [] [] QueryRows ( StringBuilder source, string columns, IDictionary<string, string> columnMap, Filter filter, string order = null )
    {
        StringBuilder rc = new StringBuilder ();
        rc.Append ( "SELECT " );
        rc.Append ( columns );
        rc.Append ( " FROM " );
        rc.Append ( source );

        if ( filter != null )
        {
            // The table prefix is the whole source text quoted, such as "\"Orders\"." for a plain
            // entity source.
            StringBuilder qp = BuildFilterClause ( QuoteIdentifierWithDot ( source.ToString () ), filter, columnMap );
            if ( qp != null )
            {
                rc.Append ( " WHERE " ).Append ( qp );
            }
        }

        if ( !string.IsNullOrEmpty ( order ) ) rc.Append ( " ORDER BY " ).Append ( order );
        rc.Append ( " AS Temp" );

        return DataAccess.QueryStringRows ( rc, "Temp" );
    }

    /// <summary>
    /// Evaluates one folded term. Parentheses and spaces are removed, the text is split on the
    /// operators, and the operator sits at the index equal to the first operand's length: "( 12 / 5
    /// )" becomes "12/5" and gives "2" by integer division. A zero divisor throws
    /// DivideByZeroException.
    /// </summary>
    private static string EvaluateArithmetic ( string expression )
    {
        expression = expression.Trim ( '(', ')' ).Replace ( " ", string.Empty );
        string[] operands = expression.Split ( '+', '-', '*', '/' );
        switch ( expression [ operands [ 0 ].Length ] )
        {
            case '+':
                return ( int.Parse ( operands [ 0 ] ) + int.Parse ( operands [ 1 ] ) ).ToString ();
            case '-':
                return ( int.Parse ( operands [ 0 ] ) - int.Parse ( operands [ 1 ] ) ).ToString ();
            case '*':
                return ( int.Parse ( operands [ 0 ] ) * int.Parse ( operands [ 1 ] ) ).ToString ();
            case '/':
                return ( int.Parse ( operands [ 0 ] ) / int.Parse ( operands [ 1 ] ) ).ToString ();
            default:
                return expression;
        }
    }

    /// <summary>
    /// RemoveAll in ApplyJoinFilterFields uses this, so both parsed security keys are cleared
    /// together.
    /// </summary>
    private static bool IsSecurityField ( Field field )
    {
        return field.Key == "FTS-SecurityCardIds" || field.Key == "FTS-Privileges";
    }
}

/*
 * Builds and runs the queries that read a model's data-source settings and turn a global
 * data-source mode into filters and joins on other queries. GetRecord fetches a model's
 * data-source record and BuildFilter builds its filter expressions, and both keep their results in
 * RequestContext.Current for the rest of the request. IsEnabled, IsAllowedFor, GetDistinctNames,
 * GetCachedRows and CheckAccess keep their results there in the same way. When
 * RequestContext.Current.IsEnabled is true, TryGetRecord skips the lookup and its callers take
 * their unfiltered path. Each query text is built from Res fragments, and an empty FolderPath
 * selects a default source instead of a folder source.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Valranor.Cloud.Toolkit.Data;
using Valranor.Cloud.Toolkit.Query;

// ReSharper disable once CheckNamespace
internal static class RecordQueries
{
	/// <summary>
	/// Returns true only when the scalar is non-null and converts to true, so a DBNull result
	/// counts as false. Every Res.vValueSearchToken in y is replaced before y goes into the
	/// condition.
	/// </summary>
	public static bool HasValueMatch(string x, string y)
	{
		var z = new StringBuilder(Res.vValueMatchQuery);
		_ = z.AppendFormat(Res.vValueMatchCondition, x,
			y.Replace(Res.vValueSearchToken, Res.vValueSearchReplacement));

		var xy = DataAccess.ExecuteScalar(z);
		return xy != DBNull.Value && Convert.ToBoolean(xy);
	}

	/// <summary>
	/// Builds the query from its fixed start, the condition formatted with x and its fixed end, and
	/// returns the rows shaped by Res.vRowFormat.
	/// </summary>
	public static string[][] QueryRows(string x)
	{
		var y = new StringBuilder(Res.vSuggestionQuery);
		_ = y.AppendFormat(Res.vSuggestionCondition, x);
		_ = y.Append(Res.vSuggestionQueryEnd);
		return DataAccess.QueryStringRows(y, Res.vRowFormat);
	}

	/// <summary>
	/// Returns an expression query based on Model, Entity, Alias and Key
	/// </summary>
	public static StringBuilder BuildRelatedQuery(string x,
	                        string y,
	                        string z,
	                        string a)
	{
		// x keys the data-source record, a names the record field that holds the mode for entity
		// y, and z is the value that y's data-source field must equal. With the request flag set,
		// the method returns null.
		var b = TryGetRecord(x, out var c);

		if (c)
		{
			return null;
		}

		// A missing record, or a record without fields, throws here instead of reaching the mode
		// checks.
		if (b == null || b.Fields == null) /* Data filter not available */
		{
			throw new
				AccessViolationException(string
					                         .Format(Res.vModelDatasourceMissingMessage, a, y));
		}

		var d = b.GetFieldValue(a) as string; /* :: Data filter */

		// An empty mode and the disabled value both throw. The comparison is ordinal, so case must
		// match.
		if
		(
			string.IsNullOrEmpty(d) /* :: Data filter */ ||
			d.Equals(Res.vDatasourceDisabled, StringComparison.Ordinal)
			)
		{
			throw new
				AccessViolationException(string
					                         .Format(Res.vModelDatasourceDisabledMessage, a, y));
		}

		// Any other mode that is not global needs no extra filter, so null is returned.
		if (!d.Equals(Res.vDatasourceGlobal))
		{
			return null;
		}

		// Gets the OR of the global filter expressions, which is cached, and returns through h the
		// joins those expressions need.
		Filter e = BuildFilter(x, a, out var h); /* :: Data filter(s) */
		// The outer AND requires y's data-source field to equal z and the global filter to hold.
		var l = new Filter
		{
			Operator = FilterOperator.And,
			Conditions =
			new[]
			{
				new Condition
				{
					FieldName = y + Res.vDatasourceFieldSuffix,
					Operator = ConditionOperator.Equal,

					Values = new object[] { z } /* Data source */
				}
			},
			SubFilters = new[] { e }
		};
		var j =
			SqlQueryBuilder
				.BuildFilterClause(SqlQueryBuilder
					     .QuoteIdentifierWithDot(y),
				     l,
				     new Dictionary<string,
					     string>());

		// A null clause means no SQL could be built from the filter. The method throws here rather
		// than returning a query without the restriction.
		if (j == null)
		{
			throw new
				ArgumentException(string
					                  .Format(Res.vRelatedQueryMissingMessage,
					                          y,
					                          a));
		}

		// This record only carries the joins from BuildFilter, so that BuildRecordQuery writes
		// them into the query text.
		var k = new Record
		{
			EntityName = y,
			Fields =
			new[]
			{
				new Field()
				{
					Key   = Res.vJoinsFieldKey,
					Value = h
				}
			}
		};
		var g = new StringBuilder();
		_ = g.Append(Res.vQueryStart);
		_ = g.AppendFormat(Res.vRelatedEntityFormat, y);
		_ = g.Append(Res.vRelatedRecordStart);
		_ = g.Append(SqlQueryBuilder.BuildRecordQuery(k));
		_ = g.Append(Res.vFilterClauseStart);
		_ = g.Append(j);
		_ = g.Append(Res.vRelatedQueryEnd);

		return g;
	}

	/// <summary>
	/// Apply data-source filter [:GLOBAL] to a master [record] entity and its [sub-queries]
	/// </summary>
	public static Record AttachJoins(QueryBuilderState x, Record y)
	{
		// The record is looked up by SelectClause. With the request flag set, y comes back
		// unchanged and x.Filter is left alone.
		var a = TryGetRecord(x.SelectClause, out var z);

		if (z)
		{
			return y;
		}

		// A missing record, or one without fields, throws with the master entity's name in the
		// message.
		if (a == null || a.Fields == null) /* Data filter not available */
		{
			throw new
				AccessViolationException(string
					                         .Concat(Res
						                                 .vModelMasterDatasourceIsEmptyExceptionMessage,
					                                 y
						                                 .EntityName,
					                                 Res
						                                 .vForParameter));
		}

		var b = a.GetFieldValue(Res.vModelDatasource) as string; /* :: Data filter */

		if
		(
			string.IsNullOrEmpty(b) /* :: Data filter */ ||
			b.Equals(Res.vModelDisabled,
			         StringComparison.Ordinal)
			)
		{
			throw new
				AccessViolationException(string
					                         .Concat(Res
						                                 .vModelMasterDatasourceIsEmptyExceptionMessage,
					                                 y
						                                 .EntityName,
					                                 Res
						                                 .vForParameter));
		}

		// Modes that are not global leave both x and y unchanged.
		if (!b.Equals(Res.vModelGlobal, StringComparison.Ordinal))
		{
			return y;
		}

		// Only the first field whose key is the data-isolator key is updated, and the method
		// returns as soon as that field is handled.
		foreach (var c in y.Fields)
		{
			if (!Res.vGlobalDataisolatorKey.Equals(c.Key, StringComparison.Ordinal))
			{
				continue;
			}

			// A value that is not a Join array is replaced by an empty list, so that content is
			// lost when the array is written back.
			var d = c.Value as Join[];
			var e =
				d != null
					? new
						List<Join>(d)
					: new
						List<Join>();
			// MergeModelFilter adds the master filter's joins to e in place, so e must be written
			// back to the field after the call.
			x.Filter = MergeModelFilter(x.SelectClause, x.Filter, e);

			c.Value =
				e
					.ToArray();
			return y;
		}

		// Without a data-isolator field, the merged joins go into a new last field. Fields grows
		// by one, for example from 3 to 4 with the new field at index 3.
		var f      = new List<Join>();
		x.Filter = MergeModelFilter(x.SelectClause, x.Filter, f);

		var         g      = y.Fields.Length;
		var h = new Field[g + 1];
		for (int i = 0; i < g; i++)
		{
			h[i] = y.Fields[i];
		}

		h[g] =
			new
				Field()
				{
					Key   = Res.vGlobalDataisolatorKey,
					Value = f.ToArray()
				};
		y.Fields = h;
		return y;
	}

	/// <summary>
	/// Get data isolator for a given model
	/// </summary>
	public static Record TryGetRecord(string x, out bool y)
	{
		// The out flag is the request's IsEnabled. When it is true no lookup runs and null is
		// returned, so callers must check the flag before treating null as a missing record.
		y = RequestContext.Current.IsEnabled;
		return y ? null : GetRecord(x);
	}

	public static Record GetRecord(string x)
	{
		// An entry already cached under x is returned through an as cast, so a cached null gives
		// null without querying again.
		if (RequestContext.Current.Contains(x))
		{
			return RequestContext.Current[x] as Record;
		}

		var a = new StringBuilder(Res.vDatasourceQuery);

		Record b;
		// Both branches store the result under x, even a null result. The folder branch also
		// passes FolderPath to its condition.
		if (string.Empty.Equals(RequestContext.Current.FolderPath))
		{
			_ =
				a.Append(Res.vDefaultSource);
			_ =
				a.AppendFormat(Res.vDatasourceCondition,
				               x);
			_ =
				a.Append(Res.vRecordQueryEnd);
			b = DataAccess.QuerySingleRecord(a, Res.vDatasourceRecordFormat);
			RequestContext.Current[x] =
				b;
			return b;
		}

		_ =
			a.Append(Res.vFolderSource);
		_ =
			a.AppendFormat(Res.vDatasourceFolderCondition,
				           x,
				           RequestContext.Current.FolderPath);
		_ =
			a.Append(Res.vRecordQueryEnd);
		b = DataAccess.QuerySingleRecord(a, Res.vDatasourceRecordFormat);
		RequestContext.Current[x] =
			b;
		return b;
	}

	public static Filter BuildFilter(string x,
	                         string y,
	                         out Join[] z)
	{
		// b holds the joins and c holds the filter for the pair x, y. Only c is checked, and on a
		// hit the joins are read from b, which is written before c below.
		string b =
			string.Concat(x,
			              Res.vJoinsCacheSuffix,
			              y), /* joins */
			c =
				string.Concat(x,
				              Res.vFilterCacheSuffix,
				              y); /* filter */

		if (RequestContext.Current.Contains(c)) /* Return cached results */
		{
			z = (Join[]) RequestContext.Current[b];
			return
				(Filter) RequestContext.Current[c];
		}

		var d =
			new
				StringBuilder()
					.AppendFormat(Res.vDatasourceFilterQuery, y);
		if (string.Empty.Equals(RequestContext.Current.FolderPath))
		{
			_ =
				d.Append(Res.vFilterSource);
			_ =
				d.AppendFormat(Res.vFilterCondition,
				               x,
				               y);
		}
		else
		{
			_ =
				d.Append(Res.vFolderSource);
			_ =
				d
					.AppendFormat(Res.vFilterFolderCondition,
					              x,
					              y,
					              RequestContext.Current.FolderPath);
		}

		// In each row, column 0 is the filter expression and column 1 goes into the error message
		// when that expression is empty.
		var e =
			DataAccess.QueryStringRows(d, Res.vFilterRowFormat);
		// There is one OR branch per row, so a row passes if any expression matches. Zero rows
		// give an OR with no sub-filters.
		var    f = new Filter();
		{
			f.Operator    = FilterOperator.Or;
			f.SubFilters  = new Filter[e.Length];
		}

		// g collects the joins from all rows, while h is cleared before each expression.
		var g = new List<Join>();
		var    h = new List<string>();
		for (var i = 0; i < f.SubFilters.Length; i++)
		{
			var j = e[i][0];
			if (string.IsNullOrEmpty(j))
			{
				throw new AccessViolationException(string.Format(Res.vFilterExpressionMissingMessage, e[i][1], y));
			}
			h.Clear();
			f.SubFilters[i] = QueryBuilder.BuildFilter(j, g, h);
		}

		// For example, two rows give an OR with two sub-filters and one join array holding the
		// joins added by both expressions.
		RequestContext.Current[b] =
			z =
				g.ToArray();
		RequestContext.Current[c] =
			f;

		return f;
	}

	private static Filter MergeModelFilter(string x,
	                                 Filter y,
	                                 List<Join> z)
	{
		// Builds the master entity's global filter for model x.
		var d = BuildFilter(x, Res.vMasterEntity, out var a);

		for (var i = 0; i < a.Length; i++)
		{
			var j = a[i];
			// A join is skipped when z already holds one with the same ToAlias, compared ignoring
			// case. Joins already in z win, and an alias repeated within a is added only once.
			if (z.Exists(delegate(Join k)
			{
				return string
					.Equals(j.ToAlias,
					        k.ToAlias,
					        StringComparison.OrdinalIgnoreCase);
			}))
			{
				continue;
			}

			z.Add(j);
		}

		// With no existing filter, the master filter is used on its own. Otherwise the two are
		// combined with AND, master filter first.
		if (y == null)
		{
			return d;
		}
		var e = new Filter();
		{
			e.Operator   = FilterOperator.And;
			e.SubFilters = new[] {d, y};
		}
		return e;
	}

	public static List<string> GetDistinctNames(string x, string y)
	{
		// With the request flag set, an empty list is returned and nothing is cached.
		if (RequestContext.Current.IsEnabled)
		{
			return new List<string>();
		}

		var         a = string.Concat(x, Res.vNamesCacheSuffix, y); /* cached values */

		// The cache holds an array and a new list is built from it. Callers that add to the
		// returned list, as HighlightTerms does, leave the cached names unchanged.
		if (RequestContext.Current.Contains(a))
		{
			return new
				List<string>((string[])
				             RequestContext.Current[a]);
		}

		var         b =
			new
				StringBuilder().AppendFormat(Res.vNamesQuery, y);

		if (string.Empty.Equals(RequestContext.Current.FolderPath))
		{
			_ =
				b
					.Append(Res.vDefaultSource);
			_ =
				b.AppendFormat(Res.vNamesCondition,
				               x,
				               y);
		}
		else
		{
			_ =
				b.Append(Res.vNamesFolderSource);
			_ =
				b.AppendFormat(Res.vNamesFolderCondition,
				               x,
				               y,
				               RequestContext.Current.FolderPath);
		}

		var         c  = new List<string>();
		var d =
			DataAccess.QueryStringRows(b,
			       Res.vRowFormat);

		// Column 0 of each row is a list separated by bars. Outer bars are trimmed and the rest is
		// split, and the first occurrence of each name is kept in order. For example, "|a|b|" then
		// "|b|c|" give a, b, c. Two bars next to each other inside a value add an empty name.
		foreach (var e in d)
		{
			var f = e[0].Trim('|')
				.Split('|');
			foreach (var g in f)
			{
				if (c.Contains(g))
				{
					continue;
				}
				c.Add(g);
			}
		}

		// The cache gets a copy of c, so later changes to the returned list do not reach it.
		RequestContext.Current[a] =
			c.ToArray();
		return          c;
	}

	public static string HighlightTerms(QueryBuilderState x, string y)
	{
		// The master name is added only when FromClause equals one of the two master model values,
		// ignoring case.
		var models = GetDistinctNames(x.SelectClause, Res.vHighlightEntity);
		if (x
				.FromClause
				.Equals(Res.vMasterModel, StringComparison.OrdinalIgnoreCase) ||
			x
				.FromClause
				.Equals(Res.vMasterModelAlternate, StringComparison.OrdinalIgnoreCase))
		{
			models.Add(Res.vMasterName);
		}
		var pa =
			string.Format(Res.vHighlightPrefixFormat, x.FromClause);

		var sb = new StringBuilder(y);
		foreach (var pb in models)
		{
			var ql = string.Concat(pa, Res.vHighlightPatternPart1, pb, Res.vHighlightPatternPart2, pb,
			                       Res.vHighlightPatternPart3, pb, Res.vHighlightPatternEnd);
			// The text is read again from sb for each name, so each name's matches see the edits
			// made for earlier names.
			y = sb.ToString();
			var qm =
				Regex.Matches(y, ql, RegexOptions.IgnoreCase);
			// Matches are handled from last to first, so an edit at a later position does not
			// shift the indexes of earlier matches.
			for (var qi = qm.Count - 1; qi >= 0; qi--)
			{
				var n = qm[qi];
				var index     = n.Index;
				// o is the start of the token that holds the match: one past the last space or
				// comma at or before the match, or 0 if there is none.
				var o = y.LastIndexOfAny(new[] { ' ', ',' }, index) + 1;
				// p is the first dot between o and the end of the match. When it lies after o, the
				// text from o through the dot is removed, so "t.Col" loses "t." before the marker
				// is inserted at o.
				var p = y.IndexOf('.', o, index + n.Length - o);
				if (p > o)
				{
					sb.Remove(o, (p + 1) - o);
				}

				sb
					.Insert(o,
					        Res.vHighlightMarker);
			}
		}

		return
			sb.ToString();
	}

	public static bool IsAllowedFor(string x, string y)
	{
		// The any-model value is answered by IsEnabled for y, through that method's own cache.
		if (x.Equals(Res.vAnyModel, StringComparison.OrdinalIgnoreCase))
		{
			return IsEnabled(y);
		}

		// The result is cached for the pair y, x. A DBNull scalar gives false.
		var a = string.Concat(y, Res.vAllowedCacheSuffix, x);
		if (RequestContext.Current.Contains(a))
		{
			return (bool) RequestContext.Current[a];
		}

		var b = new StringBuilder(Res.vAllowedQuery);
		_ = b.AppendFormat(Res.vAllowedCondition, x);
		_ = b.Append(Res.vAllowedSeparator);
		_ = b.AppendFormat(Res.vAllowedMatchCondition, x, y);

		var c = DataAccess.ExecuteScalar(b);
		var d = c != DBNull.Value && Convert.ToBoolean(c);
		RequestContext.Current[a] = d;
		return d;
	}

	public static bool IsEnabled(string x)
	{
		// The result is cached under x plus a suffix, and a DBNull result is cached as false.
		var y = x + Res.vEnabledCacheSuffix;
		if (RequestContext.Current.Contains(y))
		{
			return (bool) RequestContext.Current[y];
		}

		var z = new StringBuilder(Res.vEnabledQuery);
		_ = z.AppendFormat(Res.vEnabledCondition, x);

		var a = DataAccess.ExecuteScalar(z);
		var b = a != DBNull.Value && Convert.ToBoolean(a);
		RequestContext.Current[y] = b;
		return b;
	}

	public static string[][] GetRelatedRows(string x,
	                                       string y,
	                                       string z,
	                                       string[] a,
	                                       string[] b,
	                                       string[][] c)
	{
		// a names three record fields: a[0] is the mode, a[1] is a flag that adds row b, and a[2]
		// is a flag that merges rows c. a needs at least three entries.
		var d = TryGetRecord(x, out var e);
		var f = new StringBuilder(Res.vRelatedRowsQuery);
		_ = f.Append(y);

		string[][] g;
		// With the request flag set, no record is read, and the unfiltered related rows for x are
		// merged with c.
		if (e)
		{
			_ = f.AppendFormat(Res.vRelatedRowsCondition, x);
			_ = f.Append(Res.vRelatedRowsQueryEnd);
			g = DataAccess.QueryStringRows(f, Res.vRelatedRowFormat);
			return MergeRows(g, c);
		}

		// A missing record gives an empty result rather than throwing.
		if (d == null || d.Fields == null)
		{
			return new string[0][];
		}

		var h = d.GetFieldValue(a[0]) as string;
		// Convert.ToBoolean gives false for a null value, so an absent flag counts as off.
		var i = Convert.ToBoolean(d.GetFieldValue(a[1]));
		var j = Convert.ToBoolean(d.GetFieldValue(a[2]));

		// No rows are queried here. The merge flag returns c alone and is checked before the add
		// flag, and with neither flag set the result is empty.
		if (string.IsNullOrEmpty(h) || h.Equals(Res.vRelatedDisabled, StringComparison.Ordinal))
		{
			if (j)
			{
				return c;
			}
			if (i)
			{
				return new[] { b };
			}
			return new string[0][];
		}

		// The direct mode runs its own query. Any other mode reads its rows through GetCachedRows.
		if (h.Equals(Res.vRelatedDirect, StringComparison.Ordinal))
		{
			_ = f.AppendFormat(Res.vRelatedDirectCondition, x);
			_ = f.Append(Res.vRelatedDirectQueryEnd);
			g = DataAccess.QueryStringRows(f, Res.vRelatedDirectRowFormat);
		}
		else
		{
			g = GetCachedRows(x, y, z, Res.vRelatedKeyField, Res.vRelatedValueField, false);
		}

		// With the merge flag, c is placed after the queried rows. Otherwise the add flag appends
		// b as the last row, so 2 rows become 3 with b at index 2.
		if (j)
		{
			return MergeRows(g, c);
		}

		if (i)
		{
			if (g.Length == 0)
			{
				return new[] { b };
			}

			var k = g.Length;
			var l = new string[k + 1][];
			for (var m = 0; m < k; m++)
			{
				l[m] = g[m];
			}
			l[k] = b;
			return l;
		}

		return g;
	}

	/// <summary>
	/// When one input is empty, the other input itself is returned, not a copy. Otherwise a new
	/// array holds x's rows first, so 2 rows and 3 rows give 5.
	/// </summary>
	private static string[][] MergeRows(string[][] x, string[][] y)
	{
		if (y.Length == 0)
		{
			return x;
		}
		if (x.Length == 0)
		{
			return y;
		}

		var a = x.Length;
		var b = y.Length;
		var c = new string[a + b][];
		for (var i = 0; i < a; i++)
		{
			c[i] = x[i];
		}
		for (var j = 0; j < b; j++)
		{
			c[a + j] = y[j];
		}
		return c;
	}

	public static string[][] GetCachedRows(string x, string y, string z, string a, string b, bool c)
	{
		// With the request flag set, null is returned.
		if (RequestContext.Current.IsEnabled)
		{
			return null;
		}

		// The cache key is x followed by y, so z, a, b and c do not change it. A later call with
		// the same x and y returns the earlier rows.
		if (RequestContext.Current.Contains(x + y))
		{
			return RequestContext.Current[x + y] as string[][];
		}

		var d = new StringBuilder();
		_ = d.Append(Res.vQueryStart);
		_ = d.Append(a);
		if (string.Empty.Equals(RequestContext.Current.FolderPath))
		{
			_ = d.Append(Res.vCachedRowsSource);
			_ = d.AppendFormat(Res.vCachedRowsJoin, y, z);
			_ = d.Append(Res.vCachedRowsPart1);
			_ = d.Append(Res.vCachedRowsPart2);
			_ = d.Append(Res.vCachedRowsPart3);
		}
		else
		{
			_ = d.Append(Res.vCachedRowsFolderSource);
			_ = d.AppendFormat(Res.vCachedRowsFolderJoin, y, z);
			_ = d.Append(Res.vCachedRowsFolderPart1);
			_ = d.Append(Res.vCachedRowsFolderPart2);
			_ = d.Append(Res.vCachedRowsFolderPart3);
			_ = d.Append(Res.vCachedRowsFolderPart4);
			_ = d.AppendFormat(Res.vCachedRowsFolderCondition, RequestContext.Current.FolderPath);
		}

		// When c is true, the raw b goes into the value condition and the wrapped b goes into the
		// ordering after a.
		if (c)
		{
			_ = d.AppendFormat(Res.vCachedRowsValueCondition, b);
			b = string.Concat(Res.vValuePrefix, b, Res.vValueSuffix);
		}

		_ = d.AppendFormat(Res.vCachedRowsEntityCondition, x);
		_ = d.AppendFormat(Res.vCachedRowsOrder, a, b);

		var e = DataAccess.QueryStringRows(d, Res.vRelatedRowFormat);
		RequestContext.Current[x + y] = e;
		return e;
	}

	public static bool CheckAccess(string x, string y, string z, string a)
	{
		// With the request flag set, access is granted without any query.
		if (RequestContext.Current.IsEnabled)
		{
			return true;
		}

		var b = SqlQueryBuilder.LookupFieldKey(x);
		// c holds either a cached Filter or a cached bool for this key, mode field and value a. d
		// holds the joins that go with a cached Filter.
		var c = string.Join(Res.vAccessCacheSeparator, new[] { b, Res.vAccessFilterKey, z, a });
		var d = string.Join(Res.vAccessJoinsSeparator, new[] { b, Res.vGlobalDataisolatorKey, z, a });

		Filter e;
		Join[] f;
		// A cached Filter does not settle the answer: RunAccessQuery still runs for the given y on
		// every call. A cached bool is returned directly.
		if (RequestContext.Current.Contains(c))
		{
			e = RequestContext.Current[c] as Filter;
			if (e == null)
			{
				return (bool) RequestContext.Current[c];
			}
			f = (Join[]) RequestContext.Current[d];
			return RunAccessQuery(x, y, e, f);
		}

		var g = new StringBuilder();
		_ = g.AppendFormat(Res.vAccessQuery, z);
		if (string.Empty.Equals(RequestContext.Current.FolderPath))
		{
			_ = g.Append(Res.vAccessSource);
			_ = g.AppendFormat(Res.vAccessCondition, b, a);
		}
		else
		{
			_ = g.Append(Res.vFolderSource);
			_ = g.AppendFormat(Res.vAccessFolderCondition, b, a, RequestContext.Current.FolderPath);
		}
		_ = g.Append(Res.vRecordQueryEnd);

		var h = DataAccess.QuerySingleRecord(g, Res.vAccessRecordFormat);
		// A missing record, an empty mode or the disabled mode cache false. Any other mode that is
		// not global caches true.
		if (h == null || h.Fields == null)
		{
			RequestContext.Current[c] = false;
			return false;
		}

		var i = h.GetFieldValue(z) as string;
		if (string.IsNullOrEmpty(i) || i.Equals(Res.vDatasourceDisabled, StringComparison.Ordinal))
		{
			RequestContext.Current[c] = false;
			return false;
		}

		if (!i.Equals(Res.vDatasourceGlobal))
		{
			RequestContext.Current[c] = true;
			return true;
		}

		// The same builder is reused for the filter query, and each returned row becomes one OR
		// branch, as in BuildFilter.
		_ = g.Clear();
		_ = g.AppendFormat(Res.vDatasourceFilterQuery, z);
		if (string.Empty.Equals(RequestContext.Current.FolderPath))
		{
			_ = g.Append(Res.vDefaultSource);
			_ = g.AppendFormat(Res.vAccessFilterCondition, b, a);
		}
		else
		{
			_ = g.Append(Res.vFolderSource);
			_ = g.AppendFormat(Res.vAccessFilterFolderCondition, b, a, RequestContext.Current.FolderPath);
		}
		_ = g.AppendFormat(Res.vAccessFilterQueryEnd, z);

		var j = DataAccess.QueryStringRows(g, Res.vRowFormat);
		e = new Filter();
		{
			e.Operator   = FilterOperator.Or;
			e.SubFilters = new Filter[j.Length];
		}

		var k = new List<Join>();
		var l = new List<string>();
		for (var m = 0; m < e.SubFilters.Length; m++)
		{
			var n = j[m][0];
			if (string.IsNullOrEmpty(n))
			{
				throw new AccessViolationException(string.Format(Res.vAccessFilterMissingMessage, j[m][1], z));
			}
			l.Clear();
			e.SubFilters[m] = QueryBuilder.BuildFilter(n, k, l);
		}

		// Filter and joins are cached under separate keys, so a later call can rebuild the access
		// query without reading the rows again.
		f = k.ToArray();
		RequestContext.Current[c] = e;
		RequestContext.Current[d] = f;
		return RunAccessQuery(x, y, e, f);
	}

	private static bool RunAccessQuery(string x, string y, Filter z, Join[] a)
	{
		// The outer AND requires x's key field to equal y and the access filter to hold.
		var b = new Filter
		{
			Operator = FilterOperator.And,
			Conditions =
			new[]
			{
				new Condition
				{
					FieldName = x + Res.vAccessKeySuffix,
					Operator = ConditionOperator.Equal,
					Values = new object[] { y }
				}
			},
			SubFilters = new[] { z }
		};

		var c = new Record
		{
			EntityName = x,
			Fields =
			new[]
			{
				new Field()
				{
					Key   = Res.vJoinsFieldKey,
					Value = a
				}
			}
		};

		var d = new StringBuilder();
		_ = d.Append(Res.vAccessCheckQuery);
		_ = d.AppendFormat(Res.vAccessEntityFormat, x);
		_ = d.Append(Res.vAccessRecordStart);
		_ = d.Append(SqlQueryBuilder.BuildRecordQuery(c));

		var e = SqlQueryBuilder.BuildFilterClause(SqlQueryBuilder.QuoteIdentifierWithDot(x), b,
		                                          new Dictionary<string, string>());
		// If no filter clause can be built, access is denied.
		if (e == null)
		{
			return false;
		}

		_ = d.Append(Res.vFilterClauseStart);
		_ = d.Append(e);
		_ = d.Append(Res.vAccessCheckQueryEnd);
		// Access is granted only when the scalar integer is exactly 1, and any other value denies
		// it.
		return 1 == DataAccess.ExecuteScalarInt(d);
	}
}

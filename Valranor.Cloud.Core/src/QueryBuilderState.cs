/*
 * Mutable holder for one query under construction: a distinct flag, clause strings, a
 * StringBuilder for the assembled text and a Filter, with no logic of its own.
 */
using System.Text;
using Valranor.Cloud.Toolkit.Query;

internal class QueryBuilderState {
	public bool IsDistinct { get; set; }
	public string SelectClause { get; set; }
	public string FromClause { get; set; }
	public string WhereClause { get; set; }
	public StringBuilder SqlBuilder { get; set; }
	public Filter Filter { get; set; }
	public string OrderClause { get; set; }
	public string GroupClause { get; set; }
	public string HavingClause { get; set; }
	public string LimitClause { get; set; }
	public string OffsetClause { get; set; }
}

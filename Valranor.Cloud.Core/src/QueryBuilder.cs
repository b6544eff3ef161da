using System;
using System.Collections.Generic;
using Valranor.Cloud.Toolkit.Query;

/// <summary>
/// Builds filters from the stored filter expressions of a model. An expression is a list of
/// clauses separated by ';'. "JOIN Entity Alias ON FromField = ToField" (or LEFT JOIN, RIGHT
/// JOIN) adds a join; any other clause is a condition "Field op value", with op one of =, !=,
/// &gt;, &gt;=, &lt;, &lt;=, LIKE, IN (values separated by '|') or IS NULL, all joined with And. A
/// value "@@Name" is the ConditionServerValue of that name.
/// </summary>
internal static class QueryBuilder
{
    private static readonly string[] Operators = { "!=", ">=", "<=", "=", ">", "<", " LIKE ", " IN ", " IS NULL" };

    public static Filter BuildFilter(string expression, List<Join> joins, List<string> expressions)
    {
        var conditions = new List<Condition>();
        foreach (var part in expression.Split(';'))
        {
            var clause = part.Trim();
            if (clause.Length == 0)
            {
                continue;
            }

            var join = ParseJoin(clause);
            if (join != null)
            {
                if (!joins.Exists(j => string.Equals(j.ToAlias, join.ToAlias, StringComparison.OrdinalIgnoreCase)))
                {
                    joins.Add(join);
                }

                continue;
            }

            expressions.Add(clause);
            conditions.Add(ParseCondition(clause));
        }

        return new Filter { Operator = FilterOperator.And, Conditions = conditions.ToArray() };
    }

    public static Filter BuildSingleConditionFilter(string field, ConditionOperator op, object[] values)
    {
        return new Filter
        {
            Operator = FilterOperator.And,
            Conditions = new[] { new Condition { FieldName = field, Operator = op, Values = values } }
        };
    }

    private static Join ParseJoin(string clause)
    {
        var words = clause.Replace("=", " = ").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var op = JoinOperator.Inner;
        var i = 0;
        if (words.Length == 8 && words[0].Equals("LEFT", StringComparison.OrdinalIgnoreCase))
        {
            op = JoinOperator.LeftOuter;
            i = 1;
        }
        else if (words.Length == 8 && words[0].Equals("RIGHT", StringComparison.OrdinalIgnoreCase))
        {
            op = JoinOperator.RightOuter;
            i = 1;
        }

        if (words.Length != i + 7 || !words[i].Equals("JOIN", StringComparison.OrdinalIgnoreCase)
            || !words[i + 3].Equals("ON", StringComparison.OrdinalIgnoreCase) || words[i + 5] != "=")
        {
            return null;
        }

        return new Join { Operator = op, ToEntity = words[i + 1], ToAlias = words[i + 2], FromField = words[i + 4], ToField = words[i + 6] };
    }

    private static Condition ParseCondition(string clause)
    {
        foreach (var op in Operators)
        {
            var at = clause.IndexOf(op, StringComparison.OrdinalIgnoreCase);
            if (at < 1)
            {
                continue;
            }

            var condition = new Condition { FieldName = clause.Substring(0, at).Trim() };
            var value = clause.Substring(at + op.Length).Trim().Trim('\'');
            switch (op.Trim().ToUpperInvariant())
            {
                case "=": condition.Operator = ConditionOperator.Equal; break;
                case "!=": condition.Operator = ConditionOperator.Equal; condition.IsNot = true; break;
                case ">": condition.Operator = ConditionOperator.GreaterThan; break;
                case ">=": condition.Operator = ConditionOperator.GreaterThanEqual; break;
                case "<": condition.Operator = ConditionOperator.LessThan; break;
                case "<=": condition.Operator = ConditionOperator.LessThanEqual; break;
                case "LIKE": condition.Operator = ConditionOperator.Like; break;
                case "IN": condition.Operator = ConditionOperator.In; break;
                default: condition.Operator = ConditionOperator.IsNull; return condition;
            }

            if (value.StartsWith("@@", StringComparison.Ordinal))
            {
                condition.ServerValue = (ConditionServerValue)Enum.Parse(typeof(ConditionServerValue), value.Substring(2), true);
                return condition;
            }

            condition.Values = condition.Operator == ConditionOperator.In ? value.Trim('(', ')').Split('|') : new object[] { value };
            return condition;
        }

        throw new ArgumentException("Filter clause without an operator: " + clause);
    }
}

/*
 * Turns a query string into either a key/value dictionary or a Filter of Condition objects.
 * ParseQueryString splits on '&' and rejoins the pieces around each "&&", so a doubled ampersand
 * survives as a literal '&' inside a value. BuildFilter runs it in the mode that prefixes keys
 * with a counter and '$', so repeated keys all survive. It then parses each value with the small
 * grammar in ParseConditionValue and combines the results with And. ParseCondition applies the
 * same grammar to a single search term that may name a field, and the members after Split are thin
 * wrappers over framework calls.
 */
using System;
using System.Collections.Generic;

using Valranor.Cloud.Web.ActionServiceReference;

internal static class QueryStringParser {

    private delegate void PairHandler(string key, string value);

    /// <summary>
    /// Returns null rather than an empty dictionary for null or empty input. Keys and values are
    /// trimmed, and a value keeps any later '=' characters because only the first one splits the
    /// pair.
    /// </summary>
    public static IDictionary<string, string> ParseQueryString(string queryString, bool uriDecode = false) {
        var qsParameters = new Dictionary<string, string>();
        if (IsEmpty(queryString)) return null;
        var pairs = SplitOn(queryString, new char[] { '&' });
        var final = new List<string>();

        for (var i = 0; i < pairs.Length; i ++) {
            var item = pairs[i];

            // Each empty piece marks a "&&" in the source, so it is skipped and the following
            // piece is glued back on with one '&'. For example, "q=a&&b&r=1" splits into
            // ["q=a","","b","r=1"] and yields "q=a&b" and "r=1". A trailing empty piece is skipped
            // and nothing is appended.
            for (; i < pairs.Length - 1 && AreEqual(pairs[i + 1], string.Empty); i += 2) {
                if (i < pairs.Length - 2) {
                    item = item + '&' + pairs[i + 2];
                }
            }
            final.Add(item);
        }

        PairHandler add;
        if (!uriDecode) {
            // Plain mode: a repeated key overwrites the earlier value.
            add = (key, value) => qsParameters[key] = value;
        } else {
            // Counter mode stores the first "k" as "0$k", the next as "1$k", and so on up to
            // "9$k". Any further repeats are dropped.
            add = (key, value) => {
                for (var i = 0; i < 10; i ++) {
                    if (!qsParameters.ContainsKey(i + "$" + key)) {
                        qsParameters.Add(i + "$" + key, value);
                        break;
                    }
                }
            };
        }

        foreach (var pair in final) {
            int index = IndexOfChar(pair, '=');
            // Pairs with no '=' are ignored, as are pairs whose '=' comes first and so have an
            // empty key.
            if (index >= 1) {
                var key = TrimText(Slice(pair, 0, index));
                var value = TrimText(SubstringFrom(pair, index + 1));
                add(key, value);
            }
        }

        return qsParameters;
    }

    /// <summary>
    /// Returns null for empty input. Each field name is the key after its first '$', so "0$a" and
    /// "1$a" become two conditions on "a".
    /// </summary>
    public static Filter BuildFilter(string queryString) {
        var qs = ParseQueryString(queryString, true);
        if (qs == null) return null;
        var conditionList = new List<Condition>();
        foreach (var qsItem in qs) {
            var con = ParseConditionValue(qsItem.Value);
            con.FieldName = SubstringFrom(qsItem.Key, IndexOfChar(qsItem.Key, '$') + 1);
            conditionList.Add(con);
        }
        return new Filter { Operator = FilterOperator.And, Conditions = conditionList.ToArray() };
    }

    /// <summary>
    /// Text without '=' becomes a Contains search on the whole text. Quoted text that contains '='
    /// also becomes Contains on the inner text, which lets an '=' be searched literally. A leading
    /// '=' parses the rest as a value with no field.
    /// </summary>
    public static Condition ParseCondition(string condition, string[] fields) {
        var equal = IndexOfChar(condition, '=');
        if (equal < 0) {
            return new Condition {
                Operator = ConditionOperator.Contains,
                Values = new object[] { condition }
            };
        } else {
            if ((CharAt(condition, 0) == '"') && (CharAt(condition, GetLength(condition) - 1) == '"')) {
                return new Condition {
                    Operator = ConditionOperator.Contains,
                    Values = new object[] {(GetLength(condition) > 1 ? Slice(condition, 1, GetLength(condition) - 2) : "" )}
                };
            } else if (equal > 0) {
                return ParseConditionValue(condition, fields, equal);
            } else {
                return ParseConditionValue(SubstringFrom(condition, 1));
            }
        }
    }

    /// <summary>
    /// The field before '=' is trimmed and matched case-insensitively, but FieldName keeps the
    /// user's spelling. With fields ["name"], "Name=bob*" gives BeginsWith "bob" on "Name". An
    /// unknown field such as "age=3" gives Contains "age=3".
    /// </summary>
    private static Condition ParseConditionValue(string condition, string[] fields, int equal) {
        var field = TrimText(Slice(condition, 0, equal));
        if (GetLength(field) < 1) return ParseConditionValue(SubstringFrom(condition, equal + 1));
        for (var i = 0; i < fields.Length; i ++) {
            if (EqualsIgnoreCase(field, fields[i], StringComparison.OrdinalIgnoreCase)) {
                var result = ParseConditionValue(SubstringFrom(condition, equal + 1));
                result.FieldName = field;
                return result;
            }
        }

        return new Condition {
            Operator = ConditionOperator.Contains,
            Values = new object[] { condition }
        };
    }

    /// <summary>
    /// The value grammar, where the order of the checks decides precedence. An empty value gives
    /// Equal "".
    /// </summary>
    private static Condition ParseConditionValue(string condition) {
        if (GetLength(condition) < 1) {
            return new Condition { 
                Operator = ConditionOperator.Equal,
                Values = new object[] { "" }
            };
        }
        // A leading '!' sets IsNot on whatever the rest parses to, and a lone "!" means not equal
        // to "".
        var isNot = (CharAt(condition, 0) == '!');
        if (isNot) {
            condition = SubstringFrom(condition, 1);
            if (GetLength(condition) < 1)
                return new Condition {
                    Operator = ConditionOperator.Equal,
                    Values = new object[] { "" },
                    IsNot = true
                };
        }

        // These keywords match in any case and carry no Values.
        if (EqualsIgnoreCase(condition, "true", StringComparison.OrdinalIgnoreCase)) {
            return new Condition { Operator = ConditionOperator.IsTrue, IsNot = isNot };
        }
        if (EqualsIgnoreCase(condition, "false", StringComparison.OrdinalIgnoreCase)) {
            return new Condition { Operator = ConditionOperator.IsFalse, IsNot = isNot };
        }
        if (EqualsIgnoreCase(condition, "null", StringComparison.OrdinalIgnoreCase)) {
            return new Condition { Operator = ConditionOperator.IsNull, IsNot = isNot };
        }

        // A lone "*" has the same first and last character, so it gives Contains "", and "**" does
        // the same.
        var last = GetLength(condition) - 1;
        if ((CharAt(condition, 0) == '*') && (CharAt(condition, last) == '*')) {
            return new Condition {
                Operator = ConditionOperator.Contains,
                Values = new object[] { last > 0 ? Slice(condition, 1, last - 1) : "" },
                IsNot = isNot
            };
        }
        if (CharAt(condition, 0) == '*') {
            return new Condition {
                Operator = ConditionOperator.EndsWith,
                Values = new object[] { SubstringFrom(condition, 1) },
                IsNot = isNot
            };
        }
        if (CharAt(condition, last) == '*') {
            return new Condition {
                Operator = ConditionOperator.BeginsWith,
                Values = new object[] { Slice(condition, 0 , last) },
                IsNot = isNot
            };
        }
        // A pipe-wrapped list becomes In, and empty segments are dropped, so "|a||b|" gives
        // ["a","b"]. "||" gives In with no values, while a lone "|" gives In [""].
        if ((CharAt(condition, 0) == '|') && (CharAt(condition, last) == '|')) {
            return new Condition {
                Operator = ConditionOperator.In,
                Values = last > 0 ? Split(Slice(condition, 1, last - 1), '|') : new object[] { "" },
                IsNot = isNot
            };
        }

        // Quotes give an exact Equal and keep a leading '>' or '<' literal, so "\">5\"" is Equal
        // ">5". Wildcard and pipe checks come first, so quotes do not shield an outer '*' or '|'.
        if ((CharAt(condition, 0) == '"') && (CharAt(condition, last) == '"')) {
            return new Condition {
                Operator = ConditionOperator.Equal,
                Values = new object[] { last > 0 ? Slice(condition, 1, last - 1) : "" },
                IsNot = isNot
            };
        }
        // Comparisons are inclusive, and the value is the rest of the string after the symbol,
        // left unconverted.
        if (CharAt(condition, 0) == '>') {
            return new Condition {
                Operator = ConditionOperator.GreaterThanEqual,
                Values = new object[] { SubstringFrom(condition, 1) },
                IsNot = isNot
            };
        }
        if (CharAt(condition, 0) == '<') {
            return new Condition {
                Operator = ConditionOperator.LessThanEqual,
                Values = new object[] { SubstringFrom(condition, 1) },
                IsNot = isNot
            };
        }
        return new Condition {
            Operator = ConditionOperator.Equal,
            Values = new object[] { condition },
            IsNot = isNot
        };
    }

    /// <summary>
    /// Splits on any of the delimiters and drops empty segments. The first pass records delimiter
    /// positions, and the second slices between them into an array sized for idx+1 segments. That
    /// array is shrunk when empties were dropped. For example, "a||b" gives positions [1,2],
    /// segments "a" and "b", and a 2-element result. With no delimiter, the whole string comes back
    /// as one element.
    /// </summary>
    private static object[] Split(string str, params char[] delimiter) {
        if (GetLength(str) == 0) return new object[] { };

        var indexes = new int[GetLength(str)];
        int idx = 0;
        for (int i = 0; (i < GetLength(str)) && (idx < GetLength(str)); i ++) {
            for (int j = 0; j < delimiter.Length; j++) {
                if (CharAt(str, i) == delimiter[j]) {
                    indexes[idx ++] = i;
                    break;
                }
            }
        }

        if (idx == 0) return new object[] { str };
        var retVal = new object[idx + 1];
        int start = 0;
        int first = 0;
        for (int i = 0; (i < idx) && (start < GetLength(str)); i ++) {
            if (indexes[i] - start > 0) {
                retVal[first ++] = Slice(str, start, indexes[i] - start);
            }
            start = indexes[i] + 1;
        }

        if (start < GetLength(str)) {
            retVal[first ++] = SubstringFrom(str, start);
        }

        if (first == idx + 1) return retVal;
        else {
            var simVal = new object[first];
            for (int i = 0; i < first; i ++) {
                simVal[i] = retVal[i];
            }

            return simVal;
        }
    }

    /// <summary>
    /// The members from here on each wrap one framework call, so a null string throws just as the
    /// wrapped call would.
    /// </summary>
    internal static bool IsEmpty(string str) {
        return (string.IsNullOrEmpty(str));
    }

    internal static string[] SplitOn(string str, char[] delimiter) {
        return str.Split(delimiter);
    }

    internal static string JoinThree(object str1, object str2, object str3) {
        return string.Concat(str1, str2, str3);
    }

    internal static bool AreEqual(string left, string right) {
        return (left == right);
    }

    internal static int IndexOfChar(string str, char chr) {
        return str.IndexOf(chr);
    }

    internal static string Slice(string str, int index, int count) {
        return str.Substring(index, count);
    }

    internal static string TrimText(string str) {
        return str.Trim();
    }

    internal static string SubstringFrom(string str, int index) {
        return str.Substring(index);
    }

    internal static bool Advance(System.Collections.IEnumerator enumerator) {
        return enumerator.MoveNext();
    }

    internal static void Release(IDisposable disposable) {
        disposable.Dispose();
    }

    internal static char CharAt(string str, int index) {
        return str[index];
    }

    internal static int GetLength(string str) {
        return str.Length;
    }

    internal static bool EqualsIgnoreCase(string left, string right, StringComparison option) {
        return (left.Equals(right, option));
    }
}

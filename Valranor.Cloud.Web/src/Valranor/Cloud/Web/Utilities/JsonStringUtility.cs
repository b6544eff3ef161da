/*
 * Pulls values out of JSON text by plain character scanning rather than full parsing: one method
 * reads a flat array of strings, the other the first key and its raw value.
 */
namespace Valranor.Cloud.Web.Utilities
{
    public static class JsonStringUtility
    {
        /// <summary>
        /// Takes the text between the first '[' and the last ']', splits it on commas and trims
        /// spaces, quotes and line breaks from each item, dropping any left empty; [ "a", "b",, ""
        /// ] gives a and b.
        /// </summary>
        public static string[] GetStringArray(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return new string[] { };
            }

            var indexStart = value.IndexOf('[') + 1;
            var indexEnd = value.LastIndexOf(']');

            // A missing '[', no ']' after it, or an empty "[]" (start 1, end 1) all return an
            // empty array.
            if (indexStart <= 0 || indexEnd <= indexStart)
            {
                return new string[] { };
            }

            var content = value.Substring(indexStart, indexEnd - indexStart);

            string[] items = content.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);

            // Kept items are compacted to the front of the same array, which is then shrunk to the
            // number kept.
            int len = 0;
            for (int x = 0; x < items.Length; x++)
            {
                string ss = items[x].Trim(new char[] { ' ', '"', '\r', '\n', '\t' });
                if (ss.Length > 0)
                {
                    items[len] = ss;
                    len++;
                }
            }

            if (len < items.Length)
            {
                System.Array.Resize(ref items, len);
            }

            return items;    
        }

        /// <summary>
        /// The key is the text inside the first pair of double quotes, and the value starts at the
        /// first non-space after the next colon; each early return leaves key, value or both empty.
        /// </summary>
        public static void GetFirstKeyValue(string json, out string key, out string value)
        {
            key = value = string.Empty;

            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            var indexStart = json.IndexOf('"') + 1;
            var indexEnd = json.IndexOf('"', indexStart);

            if (indexStart <= 0 || indexEnd <= 0)
            {
                return;
            }

            key = json.Substring(indexStart, indexEnd - indexStart);

            var indexK = json.IndexOf(':', indexEnd);
            if (indexK == -1)
            {
                return;
            }

            var indexV = indexK + 1;
            for (; indexV < json.Length && char.IsWhiteSpace(json[indexV]); indexV++) { }
            if (indexV >= json.Length)
            {
                return;
            }

            var ch = json[indexV];
            var endv = -1;
            // An array or object value runs to its matching close bracket, counting only brackets
            // of the same kind: in {"a": [1,[2]], "b":3} the value is [1,[2]].
            if (ch == '[' || ch == '{')
            {
                var count = 1;
                var ch1 = ch;
                var ch2 = ch == '[' ? ']' : '}';
                for (var i = indexV + 1; i < json.Length; i++)
                {
                    if (json[i] == ch1)
                    {
                        count++;
                    }
                    else if (json[i] == ch2)
                    {
                        count--;
                        if (count == 0)
                        {
                            endv = i + 1;
                            break;
                        }
                    }
                }
            }
            else
            {
                // A scalar ends at the next comma or closing brace, or at the end of the text when
                // neither follows; the result is trimmed and stripped of quotes, so "x" becomes x.
                endv = json.IndexOfAny(new[] { ',', '}' }, indexV);
            }

            if (endv == -1)
            {
                endv = json.Length;
            }

            value = json.Substring(indexV, endv - indexV).Trim().Trim(new[] { '"' });
        }
    }
}

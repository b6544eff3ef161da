using System;
using System.Collections.Generic;
using System.Text;

static class CommandLine
{
    /// <summary>
    /// Wrap the argument in quotation marks when it contains spaces or quotes,
    /// escaping embedded quotation marks and trailing backslashes.
    /// </summary>
    public static string QuoteArgument(
        string s)
    {
        char separator = '"';
        char escape = '\\';

        int index = s.IndexOf(separator);

        if (index < 0)
        {
            // If there are no quotation marks, only spaces require quoting
            if (s.IndexOf(' ') >= 0)
            {
                // If there are spaces, just wrap the whole thing in quotes
                return separator + ((s[s.Length - 1] == escape)
                    ? s.PadRight(CountPrecedingBackslashes(s, s.Length) + s.Length, escape)
                    : s) + separator;
            }
            else
            {
                // Else, just return the string as it is;
                return s;
            }
        }

        int start = 0;

        var sb = new StringBuilder();

        sb.Append(separator);

        do
        {
            sb.Append(s.Substring(start, index - start));                     // Append up to the separator
            // Backslashes just before a quote are already in the output once, so adding the same
            // count plus one doubles them and escapes the quote: a\"b becomes "a\\\"b".
            sb.Append(escape, CountPrecedingBackslashes(s, index) + 1);      // Append the escape char in case of previous escape
            sb.Append(separator);                                             // Append the separator itself in escaped form
            start = index + 1;                                                // Set start to the next character char after last separator
            index = s.IndexOf(separator, start);                              // Get the index of the next separator
        }
        while (index > -1);

        if (start < s.Length)
        {
            // Append the rest
            sb.Append(s.Substring(start));
        }

        // Only true when the input ends in backslashes, because the loop output ends in a quote
        // and the remainder is the input's tail.
        if (sb[sb.Length - 1] == escape) // Add closing slash to escape properly
        {
            // Doubles the trailing run so the closing quote stays unescaped, e.g. x"y\ becomes
            // "x\"y\\".
            sb.Append(escape, CountPrecedingBackslashes(s, s.Length));
        }

        // The result is always quoted once the input contains a quote, even without spaces.
        sb.Append(separator);

        return sb.ToString();
    }


    /// <summary>
    /// Split the string into space separated segments, while keeping
    /// intact strings surrounded with quotation marks.
    /// </summary>
    public static string[] SplitArguments(
        string s)
    {
        if (s.IndexOf('"') < 0)
        {
            // Without quotes, runs of spaces collapse and empty input yields an empty array; a
            // null string throws here.
            return s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        var val = new List<string>();
        var sb = new StringBuilder();

        var insideQuotes = false;

        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];

            switch (c)
            {
                case ' ':
                    {
                        if (insideQuotes)
                        {
                            sb.Append(c);
                        }
                        else if (sb.Length > 0)
                        {
                            val.Add(sb.ToString());
                            sb.Clear();
                        }

                        continue;
                    }
                case '"':
                    {
                        // These backslashes were already appended literally as ordinary
                        // characters.
                        var bslashes = CountPrecedingBackslashes(s, i);

                        // Each pair of backslashes stands for one literal backslash, so half of
                        // the run is dropped: four become two.
                        sb.Length -= (bslashes / 2); // If we have escapes make sure we remove them

                        if (bslashes % 2 != 0)
                        {
                            // With an odd run, one backslash is left as the last character after
                            // halving and is overwritten by the literal quote, e.g. \" yields ".
                            sb[sb.Length - 1] = c; // If we have an odd number of backslashes prior to the qoute the quote is escaped
                        }
                        else
                        {
                            // A quote ends the current token, so "ab"cd splits into ab and cd; an
                            // empty quoted pair produces no token.
                            if (sb.Length > 0)
                            {
                                val.Add(sb.ToString());
                                sb.Clear();
                            }

                            insideQuotes = !insideQuotes;
                        }

                        continue;
                    }
            }

            // Backslashes not followed by a quote are kept literally.
            sb.Append(c);
        }

        // An unclosed quote still emits its collected text as the last argument.
        if (sb.Length > 0)
        {
            val.Add(sb.ToString());
        }

        return val.ToArray();
    }

    /// <summary>
    /// Counts consecutive backslashes ending just before index before; 0 when before is 0 or the
    /// preceding character is not a backslash.
    /// </summary>
    private static int CountPrecedingBackslashes(
        string s,
        int before)
    {
        int slashes = 0;

        for (int i = before - 1; i > -1; i--)
        {
            var bs = s[i];

            if (bs != '\\')
            {
                return slashes;
            }
            slashes++;
        }

        return slashes;
    }

    internal static int FindChar(string s, char separator)
    {
        return s.IndexOf(separator);
    }

    internal static int GetTextLength(string s)
    {
        return s.Length;
    }

    internal static char GetCharAt(string s, int index)
    {
        return s[index];
    }

    internal static string PadRightWith(string s, int length, char padding)
    {
        return s.PadRight(length, padding);
    }

    internal static string ConcatObjects(object x, object y, object z)
    {
        return string.Concat(x, y, z);
    }

    internal static StringBuilder NewStringBuilder()
    {
        return new StringBuilder();
    }

    internal static StringBuilder AppendChar(StringBuilder sb, char separator)
    {
        return sb.Append(separator);
    }

    internal static string Slice(string s, int start, int length)
    {
        return s.Substring(start, length);
    }

    internal static StringBuilder AppendText(StringBuilder sb, string s)
    {
        return sb.Append(s);
    }

    internal static StringBuilder AppendRepeatedChar(StringBuilder sb, char separator, int count)
    {
        return sb.Append(separator, count);
    }

    internal static int FindCharFrom(string s, char separator, int start)
    {
        return s.IndexOf(separator, start);
    }

    internal static string SliceFrom(string s, int start)
    {
        return s.Substring(start);
    }

    internal static int GetBuilderLength(StringBuilder sb)
    {
        return sb.Length;
    }

    internal static char GetBuilderCharAt(StringBuilder sb, int index)
    {
        return sb[index];
    }

    internal static string ToText(object o)
    {
        return o.ToString();
    }

    internal static string[] SplitOn(string s, char[] delimeters, StringSplitOptions options)
    {
        return s.Split(delimeters, options);
    }

    internal static StringBuilder ClearBuilder(StringBuilder sb)
    {
        return sb.Clear();
    }

    internal static void SetBuilderLength(StringBuilder sb, int value)
    {
        sb.Length = value;
    }

    internal static void SetBuilderCharAt(StringBuilder sb, int index, char value)
    {
        sb[index] = value;
    }
}

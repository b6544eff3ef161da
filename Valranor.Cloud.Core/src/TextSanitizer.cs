/// <summary>
/// Replaces each unpaired UTF-16 surrogate in a string with U+FFFD and keeps valid pairs. A first
/// pass finds the earliest surrogate; if there is none, the input is returned as is with no copy.
/// Otherwise the text is copied to a char array and repaired from that index onward, then rebuilt
/// as a new string.
/// </summary>
static class TextSanitizer
{
    private const char ReplacementChar = '\uFFFD';

    public static string ReplaceUnpairedSurrogates(string x)
    {
        // Null and empty strings come back unchanged.
        if (IsEmpty(x))
        {
            return x;
        }

        int lastPossibleBadSurrogate = -1;

        for (int i = 0; i < GetLength(x); i++)
        {
            if (char.IsSurrogate(CharAt(x, i)))
            {
                lastPossibleBadSurrogate = i;
                break;
            }
        }

        if (lastPossibleBadSurrogate < 0)
        {
            return x;
        }

        // The whole string is copied, but characters before the first surrogate are never changed.
        char[] characters = CopyToChars(x);

        for (int i = lastPossibleBadSurrogate; i < characters.Length; i++)
        {
            char c = characters[i];
            if (char.IsLowSurrogate(c))
            {
                characters[i] = ReplacementChar;
            }
            else if (char.IsHighSurrogate(c))
            {
                // Need to peek at the next character.
                // Note this means while we're looping, we're actually peeking ahead.
                if (i + 1 < characters.Length && char.IsLowSurrogate(characters[i + 1]))
                {
                    ++i; // skip next char.
                }
                else
                {
                    // Bad high
                    characters[i] = ReplacementChar;
                }
            }
        }

        return BuildString(characters);
    }

    internal static bool IsEmpty(string x)
    {
        return string.IsNullOrEmpty(x);
    }

    internal static char CharAt(string x, int index)
    {
        return x[index];
    }

    internal static int GetLength(string x)
    {
        return x.Length;
    }

    internal static char[] CopyToChars(string x)
    {
        return x.ToCharArray();
    }

    internal static string BuildString(char[] x)
    {
        return new string(x);
    }
}

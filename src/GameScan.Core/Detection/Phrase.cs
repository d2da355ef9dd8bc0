using System;
using System.Collections.Generic;
using System.Linq;

namespace GameScan.Core.Detection;

/// <summary>
/// Whole-word matching: a phrase must stand in its own word, and may end in a
/// plain plural "s" ("titles").
/// </summary>
internal static partial class Phrase
{
    /// <summary>Whether the phrase stands in the text as a whole word.</summary>
    public static bool IsIn(string text, string phrase) => Find(text, phrase, 0) is not null;

    /// <summary>First place the phrase appears as a whole word, scanning from <paramref name="startIndex"/>.</summary>
    public static (int Start, int Length)? Find(string text, string phrase, int startIndex)
    {
        int index = startIndex;
        // The loop stops once too little text remains for the phrase to fit.
        while (index <= text.Length - phrase.Length)
        {
            int found = text.IndexOf(phrase, index, StringComparison.OrdinalIgnoreCase);
            if (found < 0)
            {
                return null;
            }
            int end = found + phrase.Length;
            // The plural "s" is only absorbed when the phrase ends in a letter and the "s" itself
            // ends the word, so "sdks" matches "sdk" but "sdkset" does not.
            if (char.IsLetter(phrase[^1]) && end < text.Length && (text[end] is 's' or 'S'))
            {
                int afterPlural = end + 1;
                if (afterPlural >= text.Length || !char.IsLetterOrDigit(text[afterPlural]))
                {
                    end = afterPlural;
                }
            }
            // Both sides must border a non-alphanumeric character or the text edge, so digits
            // count as part of a word.
            if ((found == 0 || !char.IsLetterOrDigit(text[found - 1])) && (end >= text.Length || !char.IsLetterOrDigit(text[end])))
            {
                return (found, end - found);
            }
            // Advancing by one finds overlapping later occurrences after a rejected in-word hit.
            index = found + 1;
        }
        return null;
    }

    /// <summary>
    /// Deletes every whole-word instance of the <paramref name="phrases"/>,
    /// replacing it with spaces. Offsets never shift, so one pass per phrase suffices.
    /// </summary>
    public static string Remove(string text, IEnumerable<string> phrases)
    {
        char[] characters = text.ToCharArray();
        foreach (string phrase in phrases)
        {
            int from = 0;
            // Matches are searched in the unchanged original text, so an earlier phrase's removal
            // never hides a later phrase's match.
            while (Find(text, phrase, from) is (int start, int length))
            {
                Array.Fill(characters, ' ', start, length);
                // The Math.Max guard keeps an empty phrase from looping forever at the same index.
                from = start + Math.Max(length, 1);
            }
        }
        return new string(characters);
    }
}

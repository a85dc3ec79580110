using System.Collections.Generic;
using System.Text.RegularExpressions;

/// <summary>
/// Reading the word dictionary: the board's letters are upper case A–Z, so every word is kept in upper case.
/// </summary>
public partial class OuijaBoardItemEffect
{
    /// <summary>Adds the keys of a JSON object ({"word": ..., ...}) as words.</summary>
    static void ParseJsonKeysInto(HashSet<string> words, string json)
    {
        foreach (Match m in Regex.Matches(json, "\"((?:[^\"\\\\]|\\\\.)*)\"\\s*:"))
        {
            string word = Regex.Unescape(m.Groups[1].Value).Trim();
            if (word.Length > 0) words.Add(word.ToUpperInvariant());
        }
    }

    /// <summary>Adds one word per non-empty line.</summary>
    static void ParseLinesInto(HashSet<string> words, string text)
    {
        foreach (string line in text.Split('\n'))
        {
            string word = line.Trim();
            if (word.Length > 0) words.Add(word.ToUpperInvariant());
        }
    }
}

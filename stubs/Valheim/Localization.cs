// Stand-in for the game's Localization: replaces $tokens with their translations ($1, $2... with
// the words given); unknown tokens stay as they are.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    private static Localization s_instance;

    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => s_instance ??= new Localization();

    public void AddWord(string key, string value)
    {
        m_translations[key] = value;
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;
        return Regex.Replace(text, @"\$([A-Za-z0-9_]+)",
            match => m_translations.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
    }

    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = 0; i < words.Length; i++)
            result = result.Replace("$" + (i + 1), Localize(words[i]));
        return result;
    }
}

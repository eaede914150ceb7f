// Stand-in for the game's string extensions: a stable (process-independent) string hash and rich-text stripping.
using System.Text.RegularExpressions;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }

    public static string RemoveRichTextTags(this string input)
    {
        return input == null ? null : Regex.Replace(input, "<[^>]*>", "");
    }
}

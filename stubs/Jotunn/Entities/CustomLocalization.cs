// Stand-in for the library's per-language translation table; each translation is handed to the game's
// Localization at once.
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        public readonly string Language;
        public readonly Dictionary<string, string> Translations = new();

        public CustomLocalization(string language)
        {
            Language = language;
        }

        public void AddTranslation(string key, string value)
        {
            Translations[key] = value;
            Localization.instance.AddWord(key, value);
        }

        public void AddTranslation(ref string key, string value)
        {
            AddTranslation(key, value);
        }
    }
}

// Stand-in for the library's translation registry: translations added here are what the game's Localization
// turns "$key" tokens into.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public readonly Dictionary<string, CustomLocalization> Localizations = new();

        public CustomLocalization GetLocalization()
        {
            if (!Localizations.TryGetValue("English", out CustomLocalization english))
            {
                english = new CustomLocalization("English");
                Localizations["English"] = english;
            }
            return english;
        }
    }
}

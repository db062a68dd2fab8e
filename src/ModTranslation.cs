using Mafi;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace OverclockingMod
{
    /// <summary>
    /// Translates the mod's UI text into the player's language. The English text is the key.
    /// </summary>
    public static class ModTranslation
    {
        private static readonly Dictionary<string, string> s_translations = new Dictionary<string, string>();

        /// <summary>
        /// Loads translations/&lt;culture&gt;.txt from the mod folder for the player's UI culture, one
        /// "English text=translation" a line. Lines that are blank or start with # are skipped, and
        /// a missing folder or file leaves every text in English.
        /// </summary>
        public static void Initialize(string modRoot)
        {
            s_translations.Clear();
            try
            {
                string path = Path.Combine(modRoot, "translations", CultureInfo.CurrentUICulture.Name + ".txt");
                if (!File.Exists(path))
                    return;

                foreach (string line in File.ReadAllLines(path))
                {
                    string trimmedLine = line.Trim();
                    if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith("#"))
                        continue;

                    int equalsIndex = trimmedLine.IndexOf('=');
                    if (equalsIndex > 0)
                        s_translations[trimmedLine.Substring(0, equalsIndex).Trim()] = trimmedLine.Substring(equalsIndex + 1).Trim();
                }
                Log.Info($"[OverclockingMod] Loaded {s_translations.Count} translations from {path}");
            }
            catch (Exception ex)
            {
                Log.Error($"[OverclockingMod] Failed to load translations: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the translation of the English text, or the text itself when there is none.
        /// </summary>
        public static string Tr(string text)
        {
            return s_translations.TryGetValue(text, out string translation) ? translation : text;
        }
    }
}

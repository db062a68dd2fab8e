/*
 * Writes a German translation file into a temporary mod folder and checks what ModTranslation.Tr
 * returns for the current UI culture. It should give the translated text, or the English key when
 * there is no entry, no file or no folder. The culture and the real mod folder's translations are
 * restored at the end, so later tests see English text.
 */
using System.Globalization;
using System.IO;
using OverclockingMod;
using Xunit;

namespace OverclockingModTests
{
    /// <summary>J13: the UI text in the player's language.</summary>
    [Collection("Game")]
    public sealed class TranslationTests
    {
        private readonly GameFixture m_game;
        public TranslationTests(GameFixture game) { m_game = game; }

        [Fact]
        public void TranslationOfTheCurrentCultureIsUsedElseTheEnglishText()
        {
            string folder = Path.Combine(m_game.Root, "translated");
            Directory.CreateDirectory(Path.Combine(folder, "translations"));
            // The file has a comment line, a blank line, two key=value entries (one with a colon
            // in its key) and a line without '=', which must not stop the entries from loading.
            File.WriteAllText(Path.Combine(folder, "translations", "de-DE.txt"), "# Deutsch\n\nPower=Strom\nOverclock Level:=Stufe:\nno separator\n");
            var culture = CultureInfo.CurrentUICulture;
            try
            {
                CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
                ModTranslation.Initialize(folder);
                Assert.Equal("Strom", ModTranslation.Tr("Power"));
                Assert.Equal("Stufe:", ModTranslation.Tr("Overclock Level:"));
                // A key with no entry comes back unchanged.
                Assert.Equal("Workers", ModTranslation.Tr("Workers"));

                // No fr-FR file exists, and after that no folder at all; both cases give the
                // English text.
                CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
                ModTranslation.Initialize(folder);
                Assert.Equal("Power", ModTranslation.Tr("Power"));
                ModTranslation.Initialize(Path.Combine(m_game.Root, "no such folder"));
                Assert.Equal("Power", ModTranslation.Tr("Power"));
            }
            finally
            {
                CultureInfo.CurrentUICulture = culture;
                ModTranslation.Initialize(m_game.ModFolder);
            }
        }
    }
}

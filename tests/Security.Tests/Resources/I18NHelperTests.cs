/*
 * Tests I18NHelper in two ways. An unknown locale such as "xx-YY", and also "en-GB", must resolve
 * to English, and an unknown key must localize to an empty string. A source scan then finds every
 * literal Localize("...") key under src and requires each to have non-blank text. The language is
 * static state, so the first test restores "en" when it ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Shared.Client.Resources;
using Xunit;

namespace Security.Tests.Resources
{
    public class I18NHelperTests
    {
        [Fact]
        public void UnknownLocaleFallsBackToEnglish()
        {
            // The text is taken before the language changes, so it can be compared with the text
            // after the fallback.
            var english = I18NHelper.Localize("DisplayMessages.ControllerConnectionError");
            try
            {
                I18NHelper.SetLanguageFromLocale("xx-YY");

                Assert.Equal("en", I18NHelper.CurrentLanguage);
                Assert.NotEmpty(english);
                Assert.Equal(english, I18NHelper.Localize("DisplayMessages.ControllerConnectionError"));
                Assert.Equal("", I18NHelper.Localize("No.Such.Key"));
                I18NHelper.SetLanguageFromLocale("en-GB");
                Assert.Equal("en", I18NHelper.CurrentLanguage);
            }
            finally
            {
                I18NHelper.SetLanguageFromLocale("en");
            }
        }

        [Fact]
        public void EveryKeyTheCodeLocalizesHasAText()
        {
            var src = AppContext.BaseDirectory;
            // Walks up from the build output directory to the repository root. GetDirectoryName
            // returns null at the file-system root, which ends the walk with an exception.
            while (!File.Exists(Path.Combine(src, "src", "Security.csproj")))
            {
                src = Path.GetDirectoryName(src) ?? throw new DirectoryNotFoundException("src/Security.csproj");
            }
            // Only literal keys written directly as Localize("...") match; keys built at run time
            // are not found.
            var keys = Directory.EnumerateFiles(Path.Combine(src, "src"), "*.cs", SearchOption.AllDirectories)
                .SelectMany(file => Regex.Matches(File.ReadAllText(file), "Localize\\(\"([^\"]+)\"\\)").Select(match => match.Groups[1].Value))
                .Distinct()
                .ToList();

            // This guards the scan itself: a wrong source path would otherwise find no keys and
            // pass.
            Assert.True(keys.Count > 50, $"Only {keys.Count} localized keys found.");
            Assert.DoesNotContain(keys, key => string.IsNullOrWhiteSpace(I18NHelper.Localize(key)));
        }
    }
}

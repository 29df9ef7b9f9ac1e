/*
 * Checks language resolution and normalization as plain functions of their inputs, then text
 * lookup after switching language.
 */
using System.Collections.Generic;
using System.Globalization;
using Xunit;

public class LanguageTests {
    [Fact]
    public void ResolveAndNormalizeFollowTheChoiceOrWindows() {
        // With auto, the given culture decides and anything other than Danish gives en; an
        // explicit da or en ignores the culture.
        Assert.Equal("da", L.Resolve("auto", new CultureInfo("da-DK")));
        Assert.Equal("en", L.Resolve("auto", new CultureInfo("de-DE")));
        Assert.Equal("da", L.Resolve("da", new CultureInfo("en-US")));
        Assert.Equal("en", L.Resolve("en", new CultureInfo("da")));
        // Only the exact supported codes survive Normalize; anything else, null included, becomes
        // auto.
        Assert.Equal("auto", L.Normalize("en-GB"));
        Assert.Equal("auto", L.Normalize(null));
        Assert.Equal("da", L.Normalize("da"));
    }

    [Fact]
    public void TextsComeInBothLanguages() {
        Gui.Run(() => {
            L.Select("da");
            Assert.Equal("da", L.ActiveLanguage);
            Assert.Equal("Åbn Gmail", L.T("OpenProvider", "Gmail"));
            L.Select("en");
            Assert.Equal("Open Gmail", L.T("OpenProvider", "Gmail"));
            // An unknown key throws KeyNotFoundException instead of giving back some other text.
            Assert.Throws<KeyNotFoundException>(() => L.T("NoSuchText"));
        });
    }
}

/*
 * Checks that Strings.T returns its German argument under a de-AT UI culture and its English one
 * under en-US, restoring the culture afterwards.
 */
using System.Globalization;

namespace Consierge.Tests;

public class StringsTests
{
    [Theory]
    [InlineData("de-AT", "Abbrechen")]
    [InlineData("en-US", "Cancel")]
    public void PicksTheTextOfTheUiCulture(string culture, string expected)
    {
        var before = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = new CultureInfo(culture);
        try { Assert.Equal(expected, Strings.T("Cancel", "Abbrechen")); }
        finally { CultureInfo.CurrentUICulture = before; }
    }
}

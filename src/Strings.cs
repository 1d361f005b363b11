/*
 * Returns the German string when the UI language is German, else English.
 */
using System.Globalization;

namespace Consierge;

public static class Strings
{
    public static bool German => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
    public static string T(string en, string de) => German ? de : en;
}

using System.Globalization;

namespace BOSCommon.Helpers.Translations;

/// <summary>
/// Translates the server's texts into a user's language.
/// </summary>
public static class Translator
{
    /// <summary>
    /// The text as shown in <paramref name="culture"/>. The repository holds no translation tables, so
    /// every text is shown as written.
    /// </summary>
    public static string Translate(string text, CultureInfo culture)
    {
        return text;
    }
}

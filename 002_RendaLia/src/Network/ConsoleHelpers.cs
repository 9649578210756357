/*
 * Returns the text after the first occurrence of a start marker, up to the next end marker or the
 * end of the text.
 */
namespace RendaLia.Network;

public class ConsoleHelpers
{
    public static string? StringExtract(string? text, string starString, string? endString = null)
    {
        if (text is null)
            return null;
        try
        {
            if (text.IndexOf(starString, StringComparison.Ordinal) == -1)
                return null;
            int start = text.IndexOf(starString, StringComparison.Ordinal) + starString.Length;
            // If the end marker is absent after the start, IndexOf gives -1, the length goes
            // negative, Substring throws, and the catch returns null. For example, "a=5;" with
            // "a=" and ";" gives start 2, length 1, result "5".
            int length = (endString is null ? text.Length : text.IndexOf(endString, start, StringComparison.Ordinal)) - start;
            return text.Substring(start, length);
        }
        catch
        {
            return null;
        }
    }
}

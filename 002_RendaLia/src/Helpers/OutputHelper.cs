namespace RendaLia.Helpers;

public static class OutputHelper
{
    private static readonly DateTime ConsoleTime = DateTime.Now;

    public static void Console(string text, string logType = "LOG")
    {
        // Elapsed time since first use of this class; hh wraps past 24 hours since days are not
        // printed.
        var time = DateTime.Now - ConsoleTime;
        var timeStamp = $"{time:hh\\:mm\\:ss}";

        var formattedMessage = $"{timeStamp}: {text}";

        // DEBUG messages are not written to the console
        if (logType.Equals("DEBUG", StringComparison.OrdinalIgnoreCase))
            return;

        // Console logging for INFO, WARNING, LOG, ERROR, etc.
        System.Console.WriteLine(formattedMessage);
    }

    public static void Warning(string text)
    {
        Console(text, "WARNING");
    }

    public static void Debug(string text)
    {
        Console(text, "DEBUG");
    }

    /// <summary>
    /// Writes the optional text and the stack trace, not the exception message; nothing is written
    /// when both are empty.
    /// </summary>
    public static void Exception(Exception ex, string text = "")
    {
        var toSend = "";

        if (!string.IsNullOrEmpty(text))
            toSend += text + ": ";

        if (ex != null)
        {
            toSend += ex.StackTrace;

            // Remove any odd quotations from source if any
            if (toSend != null && toSend.Contains('\''))
                toSend = toSend.Replace("'", "");
        }

        if (!string.IsNullOrEmpty(toSend))
            Console(toSend, "EXCEPTION");
    }
}

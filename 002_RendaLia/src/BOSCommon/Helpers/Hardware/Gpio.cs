using System.Device.Gpio;
using BOSCommon.Helpers.Instance;

namespace BOSCommon.Helpers.Hardware;

/// <summary>
/// Opens the device's GPIO controller for StatusLights and ResetButton.
/// </summary>
internal static class Gpio
{
    /// <summary>
    /// The controller, or null (reported for <paramref name="user"/>) on a machine that has none.
    /// </summary>
    internal static GpioController TryOpen(string user)
    {
        bool present = OperatingSystem.IsLinux()
                       && (Directory.Exists("/sys/class/gpio")
                           || (Directory.Exists("/dev") && Directory.EnumerateFiles("/dev", "gpiochip*").Any()));
        if (!present)
        {
            Report($"{user}: this machine has no GPIO controller, not started.");
            return null;
        }

        try
        {
            return new GpioController();
        }
        catch (Exception ex)
        {
            Report($"{user}: the GPIO controller could not be opened, not started: {ex.Message}");
            return null;
        }
    }

    internal static void Report(string text)
    {
        if (RendaLiaInstance.Server != null)
        {
            RendaLiaInstance.Server.Console(text);
        }
        else
        {
            System.Console.WriteLine(text);
        }
    }
}

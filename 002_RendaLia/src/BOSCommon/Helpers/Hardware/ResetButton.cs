using System.Device.Gpio;

namespace BOSCommon.Helpers.Hardware;

/// <summary>
/// The device's reset button: held down for <see cref="HoldTime"/> it restarts the device.
/// </summary>
public static class ResetButton
{
    /// <summary>
    /// GPIO (BCM numbering) of the button, which pulls the pin to ground when pressed.
    /// </summary>
    public const int ButtonPin = 17;

    /// <summary>
    /// How long the button has to be held; a shorter press does nothing.
    /// </summary>
    public static readonly TimeSpan HoldTime = TimeSpan.FromSeconds(10);

    private static readonly TimeSpan _poll = TimeSpan.FromMilliseconds(100);
    private static readonly object _lock = new();
    private static GpioController _controller;

    /// <summary>
    /// Starts watching the button; on a machine without GPIO reports that and returns.
    /// </summary>
    public static void Start()
    {
        lock (_lock)
        {
            if (_controller != null)
            {
                return;
            }

            GpioController controller = Gpio.TryOpen("Reset button");
            if (controller == null)
            {
                return;
            }

            controller.OpenPin(ButtonPin, PinMode.InputPullUp);
            _controller = controller;
            // Watches for as long as the process runs.
            _ = Task.Run(() => WatchAsync(controller));
        }
    }

    private static async Task WatchAsync(GpioController controller)
    {
        DateTime? pressedSince = null;
        while (true)
        {
            if (controller.Read(ButtonPin) == PinValue.Low)
            {
                pressedSince ??= DateTime.UtcNow;
                if (DateTime.UtcNow - pressedSince >= HoldTime)
                {
                    Gpio.Report("Reset button held: restarting the device.");
                    await OS.StartProcessAsync("reboot", "");
                    pressedSince = null;
                }
            }
            else
            {
                pressedSince = null;
            }

            await Task.Delay(_poll);
        }
    }
}

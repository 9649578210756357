using System.Device.Gpio;
using BOSCommon.Helpers.Instance;

namespace BOSCommon.Helpers.Hardware;

/// <summary>
/// The device's two status LEDs: green blinks while the server runs, red is lit while the server
/// has not started or is loading its configuration.
/// </summary>
public static class StatusLights
{
    /// <summary>
    /// GPIO (BCM numbering) of the green LED.
    /// </summary>
    public const int GreenPin = 23;

    /// <summary>
    /// GPIO (BCM numbering) of the red LED.
    /// </summary>
    public const int RedPin = 24;

    private static readonly TimeSpan _blink = TimeSpan.FromMilliseconds(500);
    private static readonly object _lock = new();
    private static GpioController _controller;
    private static CancellationTokenSource _stop;
    private static Task _loop = Task.CompletedTask;

    /// <summary>
    /// Starts showing the status; on a machine without GPIO reports that and returns.
    /// </summary>
    public static void Start()
    {
        lock (_lock)
        {
            if (_controller != null)
            {
                return;
            }

            GpioController controller = Gpio.TryOpen("Status lights");
            if (controller == null)
            {
                return;
            }

            controller.OpenPin(GreenPin, PinMode.Output, PinValue.Low);
            controller.OpenPin(RedPin, PinMode.Output, PinValue.Low);
            _controller = controller;
            _stop = new CancellationTokenSource();
            _loop = ShowAsync(controller, _stop.Token);
        }
    }

    /// <summary>
    /// Stops showing the status, switches both LEDs off and releases the pins.
    /// </summary>
    public static async Task StopAsync()
    {
        GpioController controller;
        Task loop;
        lock (_lock)
        {
            controller = _controller;
            loop = _loop;
            _controller = null;
            _stop?.Cancel();
        }

        if (controller == null)
        {
            return;
        }

        await loop;
        controller.Write(GreenPin, PinValue.Low);
        controller.Write(RedPin, PinValue.Low);
        controller.Dispose();
    }

    private static async Task ShowAsync(GpioController controller, CancellationToken token)
    {
        bool greenOn = false;
        while (!token.IsCancellationRequested)
        {
            var server = RendaLiaInstance.Server;
            bool busy = server == null || server.ConfigurationLoading;
            greenOn = !busy && !greenOn;
            controller.Write(GreenPin, greenOn ? PinValue.High : PinValue.Low);
            controller.Write(RedPin, busy ? PinValue.High : PinValue.Low);
            try
            {
                await Task.Delay(_blink, token);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}

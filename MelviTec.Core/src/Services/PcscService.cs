/*
 * Reports the list of matching contactless readers whenever the PC/SC device set changes. The
 * constructor wires the device monitor's callback to list the current readers through a
 * short-lived context. That list is filtered twice and passed to ReadersCountChanged.
 * StartMonitorDeviceEvents lists the readers once and starts monitoring; StopMonitorDeviceEvents
 * ends it.
 */
using MelviTec.Core.Pcsc;
using PCSC;

namespace MelviTec.Core.Services;

public class PcscService : IPcscService
{
    private readonly IPcscMonitorDeviceEvents _monitorDeviceEvents;

    public IPcscService.ReadersCountChangedEventHandler? ReadersCountChanged { get; set; }

    public PcscService()
    {
        _monitorDeviceEvents = new PcscMonitorDeviceEvents
        {
            DeviceStateChanged = () =>
            {
                // A new context is established on every device change to list the readers present
                // now, and released when the handler ends.
                using var context = ContextFactory.Instance.Establish(SCardScope.System);

                var readers = context.GetReaders();

                // Keeps names that contain PICC or CL together with one of the CIRCLE, Circle,
                // CIR, cir, CCR or ccr fragments.
                readers = readers.Where(reader =>
                    (reader.Contains("PICC") || reader.Contains("CL")) && (
                        reader.Contains("CIRCLE") || reader.Contains("Circle") || reader.Contains("CIR") ||
                        reader.Contains("cir") || reader.Contains("CCR") || reader.Contains("ccr"))).ToArray();

                // Example: a name that contains both CL and CIR, and also SAM, passes the first
                // filter and is removed here.
                readers = readers.Where(reader => !reader.Contains("SAM")).ToArray();

                // ReadersCountChanged must be set before the first device event arrives.
                ReadersCountChanged!.Invoke(readers);
            }
        };
    }

    public void StartMonitorDeviceEvents()
    {
        using var context = ContextFactory.Instance.Establish(SCardScope.System);
        var readers = context.GetReaders();

        _monitorDeviceEvents!.Start(readers);
    }

    public void StopMonitorDeviceEvents()
    {
        _monitorDeviceEvents.Stop();
    }
}

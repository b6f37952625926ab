/*
 * Monitors the named readers between Start and Stop, signalling through the parameterless
 * DeviceStateChanged delegate.
 */
namespace MelviTec.Core.Pcsc;

public interface IPcscMonitorDeviceEvents
{
    public delegate void DeviceStateChangedEventHandler();

    DeviceStateChangedEventHandler? DeviceStateChanged { get; set; }
    void Start(string[] readers);
    void Stop();
}

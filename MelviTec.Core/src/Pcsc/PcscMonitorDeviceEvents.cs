/*
 * Turns PC/SC device monitor notifications into a parameterless DeviceStateChanged callback. Start
 * subscribes to a system-scope device observable and does not use its readers argument. Each
 * notification invokes the callback whatever its content. On a monitor error, a fresh subscription
 * replaces the current one, and Stop disposes whichever subscription is current.
 */
using PCSC.Monitoring;
using PCSC.Reactive;

namespace MelviTec.Core.Pcsc;

public sealed class PcscMonitorDeviceEvents : IPcscMonitorDeviceEvents
{
    private IDisposable? _subscription;

    public IPcscMonitorDeviceEvents.DeviceStateChangedEventHandler? DeviceStateChanged { get; set; }

    public void Start(string[] readers)
    {
        _subscription = DeviceMonitorFactory.Instance
            .CreateObservable(PCSC.SCardScope.System, null)
            .Subscribe(_ => OnMonitorEvent(), OnError);
    }

    public void Stop()
    {
        _subscription?.Dispose();
    }

    private void OnMonitorEvent()
    {
        // DeviceStateChanged must be assigned before Start; nothing here checks it.
        DeviceStateChanged!.Invoke();
    }

    private void OnError(Exception exception)
    {
        _subscription = DeviceMonitorFactory
            .Instance
            .CreateObservable(PCSC.SCardScope.System, null)
            .Subscribe(_ => OnMonitorEvent(), OnError);
    }
}

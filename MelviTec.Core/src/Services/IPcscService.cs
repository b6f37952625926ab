/*
 * Monitors device events between StartMonitorDeviceEvents and StopMonitorDeviceEvents and passes
 * reader names to ReadersCountChanged.
 */
using MelviTec.Core.Pcsc;

namespace MelviTec.Core.Services;

public interface IPcscService
{
    public delegate void ReadersCountChangedEventHandler(string[] readers);

    ReadersCountChangedEventHandler? ReadersCountChanged { get; set; }
    void StartMonitorDeviceEvents();
    void StopMonitorDeviceEvents();
}

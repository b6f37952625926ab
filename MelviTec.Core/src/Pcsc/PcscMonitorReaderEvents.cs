/*
 * Maps PC/SC card monitor events for a set of readers to a callback that takes a reader name and
 * card presence. Start stores the callback, raises the started flag, replaces any earlier
 * subscription and subscribes. Stop disposes the subscription and lowers the flag, so events
 * delivered afterwards are dropped. Initialization reports presence from the reader's state bits,
 * insertion reports true and removal reports false; other events are ignored. Errors are only
 * written to standard error.
 */
using PCSC.Monitoring;
using PCSC.Reactive;
using PCSC.Reactive.Events;

namespace MelviTec.Core.Pcsc;

public sealed class PcscMonitorReaderEvents : IPcscMonitorReaderEvents
{
    private IDisposable? _subscription;

    private Func<string, bool, Task>? _readerStateChanged;

    private bool _isMonitoringStarted;

    public void Start(string[] readers, Func<string, bool, Task> readerStateChanged)
    {
        _readerStateChanged = readerStateChanged;

        // Set before subscribing, so the initial events are not dropped by the guard in
        // OnMonitorEvent.
        _isMonitoringStarted = true;

        // Disposing first lets Start be called again without two subscriptions feeding the
        // callback.
        _subscription?.Dispose();

        _subscription = MonitorFactory.Instance
            .CreateObservable(PCSC.SCardScope.System, readers, null)
            .Subscribe(ev => OnMonitorEvent(ev), OnError);
    }

    public void Stop()
    {
        _subscription?.Dispose();
        _subscription = null;

        _isMonitoringStarted = false;
    }

    /// <summary>
    /// async void: exceptions from the callback go to OnError like the monitor's own, and events
    /// can overlap if the callback awaits.
    /// </summary>
    private async void OnMonitorEvent(MonitorEvent ev)
    {
        if (!_isMonitoringStarted) return;

        try
        {
            switch (ev)
            {
                // This guarded case must stay above the bare MonitorInitialized case, which takes
                // every initialization without the Present bit.
                case MonitorInitialized initialized when (initialized.State & PCSC.SCRState.Present) == PCSC.SCRState.Present:
                    await _readerStateChanged!(ev.ReaderName!, true);
                    break;

                case MonitorInitialized:
                    await _readerStateChanged!(ev.ReaderName!, false);
                    break;

                case CardInserted:
                    await _readerStateChanged!(ev.ReaderName!, true);
                    break;

                case CardRemoved:
                    await _readerStateChanged!(ev.ReaderName!, false);
                    break;
            }
        }
        catch (Exception exception)
        {
            OnError(exception);
        }
    }

    private void OnError(Exception exception)
    {
        // Errors end here; the subscription stays as it is.
        Console.Error.WriteLine("ERROR: {0}", exception.Message);
    }
}

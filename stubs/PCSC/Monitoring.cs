// Part of the pcsc-sharp replacement (see PCSC.cs): the device and reader monitors, as observables.
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using PCSC.Monitoring;
using PCSC.Reactive.Events;

namespace PCSC.Monitoring
{
    public sealed class DeviceMonitorFactory
    {
        public static DeviceMonitorFactory Instance { get; } = new();
    }

    public sealed class MonitorFactory
    {
        public static MonitorFactory Instance { get; } = new();
    }
}

namespace PCSC.Reactive.Events
{
    public abstract class MonitorEvent
    {
        public string? ReaderName { get; init; }
    }

    public sealed class MonitorInitialized : MonitorEvent
    {
        public SCRState State { get; init; }
    }

    public sealed class CardInserted : MonitorEvent;

    public sealed class CardRemoved : MonitorEvent;
}

namespace PCSC.Reactive
{
    public static class MonitorFactoryExtensions
    {
        private const int PollMilliseconds = 200;

        /// <summary>
        /// Reports the reader names when subscribed, and again whenever the set of readers changes.
        /// </summary>
        public static IObservable<string[]> CreateObservable(this DeviceMonitorFactory factory, SCardScope scope, IScheduler? scheduler = null) =>
            On(scheduler, Observable.Create<string[]>((observer, token) => Task.Run(() =>
            {
                using var context = ContextFactory.Instance.Establish(scope);
                string[]? last = null;
                while (!token.IsCancellationRequested)
                {
                    var readers = context.GetReaders();
                    if (last is null || !readers.SequenceEqual(last))
                    {
                        observer.OnNext(readers);
                        last = readers;
                    }
                    // Readers are found by polling every 200 ms, whereas pcsc-sharp's device
                    // monitor waits on the PC/SC plug-and-play notification.
                    token.WaitHandle.WaitOne(PollMilliseconds);
                }
            })));

        /// <summary>
        /// Reports each reader's state first (MonitorInitialized), then every card inserted or
        /// removed on them, until the subscription is disposed.
        /// </summary>
        public static IObservable<MonitorEvent> CreateObservable(this MonitorFactory factory, SCardScope scope, string[] readers, IScheduler? scheduler = null) =>
            On(scheduler, Observable.Create<MonitorEvent>((observer, token) => Task.Run(() =>
            {
                using var context = (SCardContext)ContextFactory.Instance.Establish(scope);
                var states = readers.Select(r => new Native.ReaderState { Reader = Marshal.StringToHGlobalAnsi(r) }).ToArray();
                try
                {
                    Native.Check(Native.SCardGetStatusChange(context.Handle, 0, states, (nuint)states.Length));
                    for (var i = 0; i < readers.Length; i++)
                    {
                        observer.OnNext(new MonitorInitialized { ReaderName = readers[i], State = (SCRState)states[i].EventState });
                    }
                    while (!token.IsCancellationRequested)
                    {
                        for (var i = 0; i < states.Length; i++) states[i].CurrentState = states[i].EventState;
                        var rc = Native.SCardGetStatusChange(context.Handle, PollMilliseconds, states, (nuint)states.Length);
                        if (rc == Native.Timeout) continue;
                        Native.Check(rc);
                        // Only changes in card presence produce events; pcsc-sharp's monitor also
                        // reports a reader's other status changes.
                        for (var i = 0; i < states.Length && !token.IsCancellationRequested; i++)
                        {
                            var wasPresent = IsPresent(states[i].CurrentState);
                            if (IsPresent(states[i].EventState) == wasPresent) continue;
                            observer.OnNext(wasPresent
                                ? new CardRemoved { ReaderName = readers[i] }
                                : new CardInserted { ReaderName = readers[i] });
                        }
                    }
                }
                finally
                {
                    foreach (var state in states) Marshal.FreeHGlobal(state.Reader);
                }
            })));

        private static bool IsPresent(nuint state) => ((SCRState)state & SCRState.Present) != 0;

        private static IObservable<T> On<T>(IScheduler? scheduler, IObservable<T> events) =>
            scheduler is null ? events : events.ObserveOn(scheduler);
    }
}

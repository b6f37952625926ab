/*
 * Monitors the named readers and reports each change as a name and flag.
 */
namespace MelviTec.Core.Pcsc;

public interface IPcscMonitorReaderEvents
{
    void Start(string[] readers, Func<string, bool, Task> readerStateChanged);
    void Stop();
}

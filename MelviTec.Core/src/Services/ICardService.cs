/*
 * Card service contract: set up a context, write NDEF bytes to a named reader while results are
 * reported, then stop.
 */
using MelviTec.Core.Card;

namespace MelviTec.Core.Services;

public interface ICardService
{
    void EstablishCardContext();
    Task Write(string readerName, byte[] ndefMessage, Func<PiccResult, Task> piccResultChanged);
    void Stop();
}

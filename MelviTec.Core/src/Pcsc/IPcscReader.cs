/*
 * Contract for a named reader tied to a PC/SC context, with connect, disconnect and APDU transmit.
 */
using Iso = PCSC.Iso7816;

namespace MelviTec.Core.Pcsc;

public interface IPcscReader
{
    PCSC.ISCardContext Context { get; init; }
    string Name { get; init; }
    void Connect();
    void Disconnect();
    Response Transmit(Iso.IsoCase isoCase, CommandHeader commandHeader, byte[]? commandData = null);
}

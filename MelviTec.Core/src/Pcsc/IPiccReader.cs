/*
 * Same members as IPcscReader, which it does not extend, plus a method returning a byte pair for
 * product type and storage.
 */
using Iso = PCSC.Iso7816;

namespace MelviTec.Core.Pcsc;

public interface IPiccReader
{
    PCSC.ISCardContext Context { get; init; }
    string Name { get; init; }
    void Connect();
    void Disconnect();
    Response Transmit(Iso.IsoCase isoCase, CommandHeader commandHeader, byte[]? commandData = null);
    Tuple<byte, byte> GetProductTypeAndStorage();
}

/*
 * Sends short ISO 7816 command APDUs to one named reader through the PC/SC context it is given.
 * Connect opens a shared connection with any protocol, and Transmit opens one lazily if none
 * exists. Disconnect leaves the card as it is, disposes the connection and clears it, so the next
 * call reconnects. Transmit dispatches on the ISO case: Case 1, Case 2 short and Case 3 short are
 * built from the header fields, and every other case throws NotImplementedException.
 */
using PCSC;
using PCSC.Iso7816;

namespace MelviTec.Core.Pcsc;

public class PcscReader : IPcscReader
{
    public required ISCardContext Context { get; init; }

    public required string Name { get; init; }

    /// <summary>
    /// Null until Connect or the first Transmit, and null again after Disconnect.
    /// </summary>
    private IIsoReader? _isoReader;

    public void Connect()
    {
        _isoReader = new IsoReader(Context, Name, SCardShareMode.Shared, SCardProtocol.Any, false);
    }

    public void Disconnect()
    {
        _isoReader?.Disconnect(SCardReaderDisposition.Leave);
        _isoReader?.Dispose();
        _isoReader = null;
    }

    public Response Transmit(IsoCase isoCase, CommandHeader commandHeader, byte[]? commandData = null)
    {
        // Lets callers transmit without calling Connect first.
        _isoReader ??= new IsoReader(Context, Name, SCardShareMode.Shared, SCardProtocol.Any, false);

        Response response;

        switch (isoCase)
        {
            case IsoCase.Case1:
                response = TransmitCase1(commandHeader);
                break;

            case IsoCase.Case2Short:
                response = TransmitCase2(commandHeader);
                break;

            case IsoCase.Case3Short:
                response = TransmitCase3(commandHeader, commandData);
                break;

            case IsoCase.Case4Short:
                throw new NotImplementedException();

            case IsoCase.Case2Extended:
                throw new NotImplementedException();

            case IsoCase.Case3Extended:
                throw new NotImplementedException();

            case IsoCase.Case4Extended:
                throw new NotImplementedException();

            default:
                throw new NotImplementedException();
        }

        return response;
    }

    private Response TransmitCase1(CommandHeader commandHeader)
    {
        CommandApdu commandApdu = new(IsoCase.Case1, _isoReader!.ActiveProtocol)
        {
            CLA = commandHeader.Cla,
            INS = commandHeader.Ins,
            P1 = commandHeader.P1,
            P2 = commandHeader.P2
        };

        var responseApdu = _isoReader.Transmit(commandApdu);

        // Case 1 expects no response body, so only the two status words are returned.
        return new Response(responseApdu.SW1, responseApdu.SW2, null);
    }

    private Response TransmitCase2(CommandHeader commandHeader)
    {
        // P3 becomes Le, the expected response length; GetData returns the body without the status
        // words.
        CommandApdu commandApdu = new(IsoCase.Case2Short, _isoReader!.ActiveProtocol)
        {
            CLA = commandHeader.Cla,
            INS = commandHeader.Ins,
            P1 = commandHeader.P1,
            P2 = commandHeader.P2,
            Le = commandHeader.P3
        };

        var responseApdu = _isoReader.Transmit(commandApdu);

        return new Response(responseApdu.SW1, responseApdu.SW2, responseApdu.GetData());
    }

    private Response TransmitCase3(CommandHeader commandHeader, byte[]? commandData)
    {
        // P3 is not used here; the command bytes travel in Data.
        CommandApdu commandApdu = new(IsoCase.Case3Short, _isoReader!.ActiveProtocol)
        {
            CLA = commandHeader.Cla,
            INS = commandHeader.Ins,
            P1 = commandHeader.P1,
            P2 = commandHeader.P2,
            Data = commandData
        };

        var responseApdu = _isoReader.Transmit(commandApdu);

        // As in Case 1, only the status words are returned.
        return new Response(responseApdu.SW1, responseApdu.SW2, null);
    }
}

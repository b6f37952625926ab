// Part of the pcsc-sharp replacement (see PCSC.cs): ISO 7816 APDUs over a PC/SC reader.
namespace PCSC.Iso7816;

public enum IsoCase { Case1, Case2Short, Case3Short, Case4Short, Case2Extended, Case3Extended, Case4Extended }

public class CommandApdu(IsoCase isoCase, SCardProtocol protocol)
{
    public IsoCase Case { get; } = isoCase;
    public SCardProtocol Protocol { get; } = protocol;
    public byte CLA { get; set; }
    public byte INS { get; set; }
    public byte P1 { get; set; }
    public byte P2 { get; set; }
    /// <summary>Expected answer length; 0 asks for up to 256 bytes.</summary>
    public int Le { get; set; }
    public byte[]? Data { get; set; }

    public byte[] ToArray()
    {
        byte[] header = [CLA, INS, P1, P2];
        var data = Data ?? [];
        // Only Case 1 and the short Cases 2 to 4 are encoded; the extended cases throw
        // NotSupportedException here, whereas pcsc-sharp's CommandApdu encodes them.
        return Case switch
        {
            IsoCase.Case1 => header,
            IsoCase.Case2Short => [.. header, (byte)Le],
            IsoCase.Case3Short => [.. header, (byte)data.Length, .. data],
            IsoCase.Case4Short => [.. header, (byte)data.Length, .. data, (byte)Le],
            _ => throw new NotSupportedException($"{Case} is not supported")
        };
    }
}

public class ResponseApdu
{
    private readonly byte[] _data;

    public ResponseApdu(byte[] response, int length, IsoCase isoCase, SCardProtocol protocol)
    {
        if (length < 2) throw new InvalidOperationException("The answer has no status word.");
        _data = response[..(length - 2)];
        SW1 = response[length - 2];
        SW2 = response[length - 1];
    }

    public byte SW1 { get; }
    public byte SW2 { get; }

    public byte[] GetData() => (byte[])_data.Clone();
}

public interface IIsoReader : IDisposable
{
    SCardProtocol ActiveProtocol { get; }
    ResponseApdu Transmit(CommandApdu commandApdu);
    void Disconnect(SCardReaderDisposition disposition);
}

public sealed class IsoReader : IIsoReader
{
    private readonly ICardReader _reader;
    private readonly ISCardContext _context;
    private readonly bool _releaseContextOnDispose;

    public IsoReader(ISCardContext context, string readerName, SCardShareMode mode, SCardProtocol protocol, bool releaseContextOnDispose)
    {
        _context = context;
        _releaseContextOnDispose = releaseContextOnDispose;
        _reader = context.ConnectReader(readerName, mode, protocol);
    }

    public SCardProtocol ActiveProtocol => _reader.Protocol;

    public ResponseApdu Transmit(CommandApdu commandApdu)
    {
        var command = commandApdu.ToArray();
        var buffer = new byte[258];
        var length = _reader.Transmit(SCardPCI.GetPci(ActiveProtocol), command, command.Length, new SCardPCI(), buffer, buffer.Length);
        return new ResponseApdu(buffer, length, commandApdu.Case, ActiveProtocol);
    }

    public void Disconnect(SCardReaderDisposition disposition) => _reader.Disconnect(disposition);

    public void Dispose()
    {
        _reader.Dispose();
        if (_releaseContextOnDispose) _context.Dispose();
    }
}

// Replacement for pcsc-sharp (the NuGet packages PCSC, PCSC.Iso7816 and PCSC.Reactive), which the
// registry here does not serve. It holds only the members MelviTec.Core calls, and does the real
// work through Debian's libpcsclite.so.1, the client library of pcscd.
using System.Runtime.InteropServices;

namespace PCSC;

public enum SCardScope { User = 0, Terminal = 1, System = 2 }

public enum SCardShareMode { Exclusive = 1, Shared = 2, Direct = 3 }

[Flags]
public enum SCardProtocol { Unset = 0, T0 = 1, T1 = 2, Raw = 4, Any = T0 | T1 }

public enum SCardReaderDisposition { Leave = 0, Reset = 1, Unpower = 2, Eject = 3 }

[Flags]
public enum SCRState { Unaware = 0, Changed = 0x2, Present = 0x20 }

public interface ISCardContext : IDisposable
{
    string[] GetReaders();
    ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol);
}

public interface ICardReader : IDisposable
{
    SCardProtocol Protocol { get; }
    int Transmit(nint sendPci, byte[] sendBuffer, int sendBufferLength, SCardPCI receivePci, byte[] receiveBuffer, int receiveBufferLength);
    void Disconnect(SCardReaderDisposition disposition);
}

public sealed class ContextFactory
{
    public static ContextFactory Instance { get; } = new();

    public ISCardContext Establish(SCardScope scope)
    {
        Native.Check(Native.SCardEstablishContext((nuint)scope, 0, 0, out var handle));
        return new SCardContext(handle);
    }
}

internal sealed class SCardContext(nint handle) : ISCardContext
{
    internal nint Handle => handle;

    public string[] GetReaders()
    {
        nuint length = 0;
        var rc = Native.SCardListReaders(handle, null, null, ref length);
        if (rc == Native.NoReadersAvailable) return [];
        Native.Check(rc);
        var buffer = new byte[(int)length];
        Native.Check(Native.SCardListReaders(handle, null, buffer, ref length));
        // A multi-string: names ended by NUL, the list ended by an empty name.
        return System.Text.Encoding.ASCII.GetString(buffer, 0, (int)length)
            .Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol)
    {
        Native.Check(Native.SCardConnect(handle, readerName, (nuint)mode, (nuint)preferredProtocol, out var card, out var protocol));
        return new CardReader(card, (SCardProtocol)protocol);
    }

    public void Dispose() => Native.SCardReleaseContext(handle);
}

internal sealed class CardReader(nint card, SCardProtocol protocol) : ICardReader
{
    private bool _connected = true;

    public SCardProtocol Protocol => protocol;

    public int Transmit(nint sendPci, byte[] sendBuffer, int sendBufferLength, SCardPCI receivePci, byte[] receiveBuffer, int receiveBufferLength)
    {
        var length = (nuint)receiveBufferLength;
        Native.Check(Native.SCardTransmit(card, sendPci, sendBuffer, (nuint)sendBufferLength, receivePci.Pointer, receiveBuffer, ref length));
        return (int)length;
    }

    public void Disconnect(SCardReaderDisposition disposition)
    {
        if (!_connected) return;
        _connected = false;
        Native.SCardDisconnect(card, (nuint)disposition);
    }

    public void Dispose() => Disconnect(SCardReaderDisposition.Leave);
}

/// <summary>
/// A protocol control information block (SCARD_IO_REQUEST): GetPci gives the library's own block
/// for a protocol; a new instance is a block that a transmit fills with the card's answer.
/// </summary>
public sealed class SCardPCI
{
    internal nint Pointer { get; } = Marshal.AllocHGlobal(2 * nint.Size);

    public static nint GetPci(SCardProtocol protocol) => NativeLibrary.GetExport(Native.Library, protocol switch
    {
        SCardProtocol.T0 => "g_rgSCardT0Pci",
        SCardProtocol.T1 => "g_rgSCardT1Pci",
        _ => "g_rgSCardRawPci"
    });

    ~SCardPCI() => Marshal.FreeHGlobal(Pointer);
}

/// <summary>
/// libpcsclite on 64-bit Linux: DWORD and LONG are C's unsigned long and long (nuint, nint).
/// </summary>
internal static class Native
{
    private const string Lib = "libpcsclite.so.1";
    internal const long NoReadersAvailable = 0x8010002E;
    internal const long Timeout = 0x8010000A;

    internal static nint Library { get; } = NativeLibrary.Load(Lib);

    internal static void Check(nint rc)
    {
        if (rc != 0) throw new InvalidOperationException($"PC/SC error 0x{(uint)rc:X8}");
    }

    [DllImport(Lib)] internal static extern nint SCardEstablishContext(nuint scope, nint reserved1, nint reserved2, out nint context);
    [DllImport(Lib)] internal static extern nint SCardReleaseContext(nint context);
    [DllImport(Lib)] internal static extern nint SCardListReaders(nint context, string? groups, byte[]? readers, ref nuint length);
    [DllImport(Lib)] internal static extern nint SCardConnect(nint context, string reader, nuint shareMode, nuint preferredProtocols, out nint card, out nuint activeProtocol);
    [DllImport(Lib)] internal static extern nint SCardDisconnect(nint card, nuint disposition);
    [DllImport(Lib)] internal static extern nint SCardTransmit(nint card, nint sendPci, byte[] send, nuint sendLength, nint receivePci, byte[] receive, ref nuint receiveLength);
    [DllImport(Lib)] internal static extern nint SCardGetStatusChange(nint context, nuint timeout, [In, Out] ReaderState[] states, nuint count);

    /// <summary>SCARD_READERSTATE: the ATR's 33 bytes and padding fill the struct to 80 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 80)]
    internal struct ReaderState
    {
        public nint Reader;
        public nint UserData;
        public nuint CurrentState;
        public nuint EventState;
        public nuint AtrLength;
    }
}

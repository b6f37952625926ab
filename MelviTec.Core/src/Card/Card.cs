/*
 * Defines result records for card operations and an Ultralight class that reads and writes one
 * card address at a time. It builds PC/SC pseudo-APDU headers and sends them through an injected
 * IPiccReader, throwing when the reply does not signal success.
 */
using PCSC.Iso7816;

namespace MelviTec.Core.Card;

public sealed record NotEnoughUserMemory : PiccResult
{
    public int MemorySize { get; init; }

    public NotEnoughUserMemory(int MemorySize)
    {
        this.MemorySize = MemorySize;
    }

    /// <summary>
    /// Lets callers deconstruct a NotEnoughUserMemory result positionally into its MemorySize.
    /// </summary>
    public void Deconstruct(out int MemorySize)
    {
        MemorySize = this.MemorySize;
    }
}

public sealed record WriteOperationInterrupted : PiccResult;

public sealed record Error : PiccResult;

internal class Ultralight : IUltralight
{
    private readonly Pcsc.IPiccReader piccReader;

    public Ultralight(Pcsc.IPiccReader piccReader)
    {
        this.piccReader = piccReader;
    }

    public byte[] Read(byte address)
    {
        // Class 0xFF with instruction 0xB0 (read binary); the address goes in P2, and the Le of
        // 0x04 asks for four bytes back.
        var header = new Pcsc.CommandHeader(0xFF, 0xB0, 0x00, address, 0x04);

        var response = piccReader.Transmit(IsoCase.Case2Short, header);

        // Only SW1 is checked, so any 0x90 status is accepted whatever SW2 holds.
        if (response.Sw1 != 0x90)
        {
            throw new Exception();
        }

        return response.Data;
    }

    public void Write(byte address, byte[] data)
    {
        // Instruction 0xD6 is update binary, and the 0x04 fills the length byte for the data sent.
        var commandHeader = new Pcsc.CommandHeader(0xFF, 0xD6, 0x00, address, 0x04);

        var response = piccReader.Transmit(IsoCase.Case3Short, commandHeader, data);

        if (response.Sw1 != 0x90)
        {
            throw new Exception();
        }
    }
}

internal class WriteOperationInterruptedException : Exception;

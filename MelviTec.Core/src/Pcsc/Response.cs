/*
 * Status words and data returned by PiccReader.Transmit for one command.
 */
namespace MelviTec.Core.Pcsc
{
    public record struct Response(byte Sw1, byte Sw2, byte[] Data);
}

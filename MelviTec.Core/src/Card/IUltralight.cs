/*
 * Read and write contract that the Ultralight class implements over a PC/SC reader.
 */
namespace MelviTec.Core.Card;

public interface IUltralight
{
    byte[] Read(byte address);
    void Write(byte address, byte[] data);
}

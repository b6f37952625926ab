/*
 * Contract for reading and writing tag memory at a byte address.
 */
namespace MelviTec.Core.Card;

public interface INtag
{
    byte[] Read(byte address);
    void Write(byte address, byte[] data);
}

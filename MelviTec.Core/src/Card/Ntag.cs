/*
 * Reads four bytes from a tag address and writes data to an address, sending each as one short
 * APDU through IPiccReader with the address in P2. An answer whose Sw1 is not 0x90 raises a plain
 * Exception, and Sw2 is never checked.
 */
using MelviTec.Core.Pcsc;
using PCSC.Iso7816;
using System;

namespace MelviTec.Core.Card
{
    internal class Ntag : INtag
    {
        public Ntag(IPiccReader piccReader)
        {
            this.piccReader = piccReader;
        }

        private readonly IPiccReader piccReader;

        public byte[] Read(byte address)
        {
            var commandHeader = new CommandHeader(0xFF, 0xB0, 0x00, address, 0x04);
            var response = piccReader.Transmit(IsoCase.Case2Short, commandHeader);

            if (response.Sw1 != 0x90) throw new Exception();

            return response.Data;
        }

        public void Write(byte address, byte[] data)
        {
            var commandHeader = new CommandHeader(0xFF, 0xD6, 0x00, address, 0x04);
            var response = piccReader.Transmit(IsoCase.Case3Short, commandHeader, data);
            if (response.Sw1 != 0x90) throw new Exception();
        }
    }
}

/*
 * Sends short ISO 7816 commands to the card in one named PC/SC reader and probes the card's
 * product type and storage code. The connection lives in _rfidReader: Connect opens it with T1,
 * Transmit opens it with any protocol if none is open, and Disconnect drops it so the next
 * Transmit reconnects. Each command goes through Transmit, which has a case-specific builder turn
 * a CommandHeader into an APDU for the private Transmit to send and parse.
 */
using PCSC;
using PCSC.Iso7816;
using System;
using System.Threading;
using MelviTec.Core.Card;

namespace MelviTec.Core.Pcsc
{
    public class PiccReader : IPiccReader
    {
        public required ISCardContext Context { get; init; }

        public required string Name { get; init; }

        /// <summary>
        /// Null until connected. The case builders and the private Transmit read its Protocol
        /// unchecked, so they rely on the public Transmit having connected first.
        /// </summary>
        private ICardReader? _rfidReader;

        /// <summary>
        /// Protocol control info for sending, taken from the protocol the reader actually
        /// negotiated rather than the one requested.
        /// </summary>
        private nint _sendPci;

        private SCardPCI _receivePci;

        /// <summary>
        /// A single 256-byte receive buffer used for every answer, so each command overwrites the
        /// previous answer's bytes.
        /// </summary>
        private readonly byte[] _receiveBuffer = new byte[256];

        public void Connect()
        {
            Connect(SCardProtocol.T1);
        }

        private void Connect(SCardProtocol protocol)
        {
            _rfidReader = Context.ConnectReader(
                Name,
                SCardShareMode.Shared,
                protocol);
            _sendPci = SCardPCI.GetPci(_rfidReader.Protocol);
            _receivePci = new SCardPCI();
        }

        public void Disconnect()
        {
            // The field is reset to null so that a later Transmit connects anew.
            _rfidReader?.Disconnect(SCardReaderDisposition.Leave);
            _rfidReader?.Dispose();
            _rfidReader = null;
        }

        public Response Transmit(IsoCase isoCase, CommandHeader commandHeader, byte[]? commandData = null)
        {
            // Transmit connects on demand, as Connect does but with any protocol.
            if (_rfidReader is null)
            {
                Connect(SCardProtocol.Any);
            }

            // Only Case1, Case2Short and Case3Short are handled. Every other case throws
            // NotImplementedException before anything is sent.
            return isoCase switch
            {
                IsoCase.Case1 => TransmitCase1(commandHeader),
                IsoCase.Case2Short => TransmitCase2(commandHeader),
                IsoCase.Case3Short => TransmitCase3(commandHeader, commandData),
                IsoCase.Case3Extended => throw new NotImplementedException(),
                IsoCase.Case4Short => throw new NotImplementedException(),
                IsoCase.Case4Extended => throw new NotImplementedException(),
                IsoCase.Case2Extended => throw new NotImplementedException(),
                _ => throw new NotImplementedException()
            };
        }

        public Tuple<byte, byte> GetProductTypeAndStorage()
        {
            // The reader name decides the probe: a name containing "215" takes the first sequence,
            // and every other name takes the second.
            if (Name.Contains("215"))
            {
                return GetProductTypeAndStorageCir215();
            }
            else
            {
                return GetProductTypeAndStorageCir315();
            }
        }

        /// <summary>
        /// Expects an 11-byte answer and takes bytes 5 and 9 as product type and storage; any other
        /// length falls back to block reads. Any exception, including one from the fallback,
        /// becomes CardNotSupportedException.
        /// </summary>
        private Tuple<byte, byte> GetProductTypeAndStorageCir215()
        {
            try
            {
                var commandHeader = new CommandHeader(0xFF, 0x00, 0x00, 0x00, 0x03);
                var response = Transmit(IsoCase.Case3Short, commandHeader, [0xD4, 0x42, 0x60]);
                if (response.Sw1 != 0x90) throw new Exception();
                if (response.Data.Length != 11)
                {
                    return GetProductTypeAndStorageByCommands();
                }
                return new(response.Data[5], response.Data[9]);
            }
            catch (Exception)
            {
                throw new CardNotSupportedException();
            }
        }

        /// <summary>
        /// Runs a fixed sequence of INS 0xC2 commands, each of which must answer with Sw1 0x90. The
        /// [0x82, 0x00] command is sent on every way out: after success, before the fallback, and
        /// in the catch.
        /// </summary>
        private Tuple<byte, byte> GetProductTypeAndStorageCir315()
        {
            try
            {
                var commandHeader = new CommandHeader(0xFF, 0xC2, 0x00, 0x00, 0x02);
                var response = Transmit(IsoCase.Case3Short, commandHeader, [0x81, 0x00]);
                if (response.Sw1 != 0x90) throw new Exception();

                response = Transmit(IsoCase.Case3Short, commandHeader, [0x84, 0x00]);
                if (response.Sw1 != 0x90) throw new Exception();

                commandHeader = new CommandHeader(0xFF, 0xC2, 0x00, 0x00, 0x4);
                response = Transmit(IsoCase.Case3Short, commandHeader, [0x8F, 0x2, 0x00, 0x03]);
                if (response.Sw1 != 0x90) throw new Exception();

                // P2 is 1 here, unlike the other commands. A 22-byte (0x16) answer carries the
                // product type at index 16 (0x10) and the storage at index 20 (0x14).
                commandHeader = new CommandHeader(0xFF, 0xC2, 0x00, 0x01, 0x0A);
                response = Transmit(IsoCase.Case3Short, commandHeader, [0x5F, 0x46, 0x04, 0x00, 0x80, 0x00, 0x00, 0x95, 0x01, 0x60]);
                if (response.Sw1 != 0x90) throw new Exception();

                // For any other answer length, the closing command is sent before falling back, so
                // the block reads run after it.
                if (response.Data.Length != 0x16)
                {
                    commandHeader = new CommandHeader(0xFF, 0xC2, 0x00, 0x00, 0x02);
                    response = Transmit(IsoCase.Case3Short, commandHeader, [0x82, 0x00]);
                    if (response.Sw1 != 0x90) throw new Exception();

                    return GetProductTypeAndStorageByCommands();
                }
                var productType = response.Data[0x10];
                var storage = response.Data[0x14];

                commandHeader = new CommandHeader(0xFF, 0xC2, 0x00, 0x00, 0x02);
                response = Transmit(IsoCase.Case3Short, commandHeader, [0x82, 0x00]);
                if (response.Sw1 != 0x90) throw new Exception();

                return new(productType, storage);
            }
            catch (Exception)
            {
                // The answer to this closing command is ignored; the caller only sees
                // CardNotSupportedException.
                var commandHeader = new CommandHeader(0xFF, 0xC2, 0x00, 0x00, 0x02);
                Transmit(IsoCase.Case3Short, commandHeader, [0x82, 0x00]);
                throw new CardNotSupportedException();
            }
        }

        /// <summary>
        /// Fallback probe using plain reads. The first answer needs Sw1 0x90 and a first data byte
        /// of 0x04, or the method throws. After that, which reads fail with Sw1 0x63 decides the
        /// pair returned.
        /// </summary>
        private Tuple<byte, byte> GetProductTypeAndStorageByCommands()
        {
            var commandHeader = new CommandHeader(0xFF, 0xCA, 0x00, 0x00, 0x00);
            var response = Transmit(IsoCase.Case2Short, commandHeader);
            if (response.Sw1 != 0x90) throw new Exception();

            if (response.Data[0] != 0x04) throw new Exception();

            commandHeader = new CommandHeader(0xFF, 0xB0, 0x00, 0xF, 0x04);
            // Up to five tries, each failure followed by a 200 ms wait, so a card that never
            // answers costs five sends and about one second of sleep before the throw below.
            var i = 0;
            while (i < 5)
            {
                response = Transmit(IsoCase.Case2Short, commandHeader);

                if (response.Sw1 == 0x90)
                {
                    break;
                }
                i++;
                Thread.Sleep(200);
            }

            if (response.Sw1 != 0x90) throw new Exception();

            var commandHeader1 = new CommandHeader(0xFF, 0xB0, 0x00, 0x10, 0x04);
            // If address 0x10 fails with Sw1 0x63, the result is (0x03, 0x01) and no further reads
            // are made.
            if (Transmit(IsoCase.Case2Short, commandHeader1).Sw1 == 0x63)
            {
                return new(0x03, 0x01);
            }

            commandHeader = new CommandHeader(0xFF, 0xB0, 0x00, 0x27, 0x04);
            commandHeader1 = new CommandHeader(0xFF, 0xB0, 0x00, 0x2c, 0x04);
            var response1 = Transmit(IsoCase.Case2Short, commandHeader);
            var response2 = Transmit(IsoCase.Case2Short, commandHeader1);
            // Otherwise address 0x27 must read and 0x2C must fail with 0x63 to give (0x03, 0x02);
            // any other combination throws.
            if (response1.Sw1 == 0x90 && response2.Sw1 == 0x63)
            {
                return new(0x03, 0x02);
            }

            throw new Exception();
        }

        /// <summary>
        /// Case1 sends only the four header bytes, so Data is null.
        /// </summary>
        private Response TransmitCase1(CommandHeader commandHeader)
        {
            var commandApdu = new CommandApdu(IsoCase.Case1, _rfidReader.Protocol)
            {
                CLA = commandHeader.Cla,
                INS = commandHeader.Ins,
                P1 = commandHeader.P1,
                P2 = commandHeader.P2,
            };
            var responseApdu = Transmit(commandApdu);
            return new Response
            (
                Sw1: responseApdu.SW1,
                Sw2: responseApdu.SW2,
                Data: null
            );
        }

        private Response TransmitCase2(CommandHeader commandHeader)
        {
            // P3 becomes Le, the number of bytes asked for; for example, 0x04 requests four bytes.
            var commandApdu = new CommandApdu(IsoCase.Case2Short, _rfidReader.Protocol)
            {
                CLA = commandHeader.Cla,
                INS = commandHeader.Ins,
                P1 = commandHeader.P1,
                P2 = commandHeader.P2,
                Le = commandHeader.P3,
            };
            var responseApdu = Transmit(commandApdu);
            return new Response
            (
                Sw1: responseApdu.SW1,
                Sw2: responseApdu.SW2,
                Data: responseApdu.GetData()
            );
        }

        private Response TransmitCase3(CommandHeader commandHeader, byte[]? commandData)
        {
            // P3 is ignored here because Lc comes from the data length, so the P3 values callers
            // pass have no effect.
            var commandApdu = new CommandApdu(IsoCase.Case3Short, _rfidReader.Protocol)
            {
                CLA = commandHeader.Cla,
                INS = commandHeader.Ins,
                P1 = commandHeader.P1,
                P2 = commandHeader.P2,
                Data = commandData
            };
            var responseApdu = Transmit(commandApdu);
            return new Response
            (
                Sw1: responseApdu.SW1,
                Sw2: responseApdu.SW2,
                Data: responseApdu.GetData()
            );
        }

        /// <summary>
        /// Sends the raw APDU through the stored PCI values and the shared buffer, then wraps
        /// receiveLength bytes of that buffer as the answer.
        /// </summary>
        private ResponseApdu Transmit(CommandApdu apdu)
        {
            var arr = apdu.ToArray();
            var receiveLength = _rfidReader.Transmit(
                _sendPci,
                arr,
                arr.Length,
                _receivePci,
                _receiveBuffer,
                _receiveBuffer.Length);

            // The answer to a Case3Short command is parsed as Case2Short, the case that expects
            // data back; the product-type probes read Data from these answers.
            return apdu.Case switch
            {
                IsoCase.Case1 => new ResponseApdu(_receiveBuffer, receiveLength, IsoCase.Case1, _rfidReader.Protocol),
                IsoCase.Case2Short => new ResponseApdu(_receiveBuffer, receiveLength, IsoCase.Case2Short, _rfidReader.Protocol),
                IsoCase.Case3Short => new ResponseApdu(_receiveBuffer, receiveLength, IsoCase.Case2Short, _rfidReader.Protocol),
                IsoCase.Case3Extended => throw new NotImplementedException(),
                IsoCase.Case4Short => throw new NotImplementedException(),
                IsoCase.Case4Extended => throw new NotImplementedException(),
                IsoCase.Case2Extended => throw new NotImplementedException(),
                _ => throw new NotImplementedException()
            };
        }
    }
}

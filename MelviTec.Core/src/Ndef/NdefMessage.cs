/*
 * Builds and parses NDEF bytes. NdefMessage joins its records into one TLV block, and NdefRecord
 * turns one record into its header, length fields, type, id and payload bytes and back again.
 * FromBytes reads a single record and moves a shared offset, so a caller can walk several records
 * in a row.
 */
namespace MelviTec.Core.Ndef
{
    public class NdefMessage: INdefMessage
    {
        public List<NdefRecord> Records { get; set; } = new ();

        /// <summary>
        /// Wraps the records in a TLV: 0x03, the length, the records, then terminator 0xFE.
        /// Example: 10 record bytes give 0x03 0x0A followed by the records and 0xFE; from 255 bytes
        /// on the length takes three bytes, 0xFF and the length big-endian.
        /// </summary>
        public byte[] ToByteArray()
        {
            // An empty message yields no bytes at all, not even the 0x03 tag or the 0xFE
            // terminator.
            if (Records.Count == 0)
            {
                return [];
            }
            // Every record's begin and end flags are set, so flags left from an earlier order are
            // cleared.
            for (var i = 0; i < Records.Count; i++)
            {
                Records[i].Mb = i == 0;
                Records[i].Me = i == Records.Count - 1;
            }
            var bytes = Records
                        .SelectMany(r => r.ToBytes())
                        .ToArray();
            // Worked example: 300 record bytes give 0xFF 0x01 0x2C, with the high byte before the
            // low byte.
            byte[] length = bytes.Length < 0xFF
                ? [(byte)bytes.Length]
                : [0xFF, (byte)(bytes.Length >> 8), (byte)bytes.Length];
            return [0x03, .. length, .. bytes, 0xFE];
                
        }
    }

    public class NdefRecord
    {
        public bool Mb { get; set; }
        public bool Me { get; set; }
        public bool Cf { get; set; }
        public bool Sr { get; set; }
        public bool Il { get; set; }

        public byte Tnf { get; set; }
        public byte[] Type { get; set; }
        public byte[] Id { get; set; }
        public byte[] Payload { get; set; }

        /// <summary>
        /// Only the ASCII text of Type decides the result, and Tnf is not consulted, so any other
        /// type, or a null one, gives Unknown.
        /// </summary>
        public NdefRecordType GetRecordType() => Type == null
            ? NdefRecordType.Unknown
            : System.Text.Encoding.ASCII.GetString(Type) switch
            {
                "T" => NdefRecordType.Text,
                "U" => NdefRecordType.Uri,
                "Sp" => NdefRecordType.SmartPoster,
                _ => NdefRecordType.Unknown
            };

        /// <summary>
        /// Reads one record starting at offset and leaves offset just past its payload, so repeated
        /// calls walk consecutive records.
        /// </summary>
        public static NdefRecord FromBytes(byte[] data, ref int offset)
        {
            var record = new NdefRecord();

            // Parse header byte
            byte header = data[offset++];
            record.Mb = (header & 0x80) != 0;
            record.Me = (header & 0x40) != 0;
            record.Cf = (header & 0x20) != 0;
            record.Sr = (header & 0x10) != 0;
            record.Il = (header & 0x08) != 0;
            record.Tnf = (byte)(header & 0x07);

            // Type length
            byte typeLength = data[offset++];

            // Payload length (short or normal)
            int payloadLength = record.Sr
                ? data[offset++]
                : BitConverter.ToInt32([data[offset + 3], data[offset + 2], data[offset + 1], data[offset]], 0);
            // Without Sr the payload length is four bytes with the most significant first, so 00
            // 00 01 2C gives 300. The expression above only indexes those bytes, so offset is
            // moved past them here.
            if (!record.Sr)
            {
                offset += 4;
            }

            // ID length (optional)
            byte idLength = 0;
            if (record.Il)
            {
                // The id length byte comes before the type bytes, even though the id itself
                // follows the type.
                idLength = data[offset++];
            }
            record.Type = data.Skip(offset).Take(typeLength).ToArray();
            offset += typeLength;
            if (record.Il)
            {
                record.Id = data.Skip(offset).Take(idLength).ToArray();
                offset += idLength;
            }
            // Take stops at the end of data, so a short buffer gives a shorter payload while
            // offset still grows by the declared length.
            record.Payload = data.Skip(offset).Take(payloadLength).ToArray();

            offset += payloadLength;
            return record;
        }

        public byte[] ToBytes()
        {
            var result = new List<byte>();

            byte header = (byte)(
                Tnf
                | (Mb ? 0x80 : 0x00)
                | (Me ? 0x40 : 0x00)
                | (Cf ? 0x20 : 0x00)
                | (Sr ? 0x10 : 0x00)
                | (Il ? 0x08 : 0x00)
            );

            result.Add(header);

            // Type length
            result.Add((byte)(Type?.Length ?? 0));

            // Payload length
            if (Sr)
            {
                result.Add((byte)(Payload?.Length ?? 0));
            }
            else
            {
                // The four length bytes are reversed so the most significant comes first, matching
                // what FromBytes reads; 300 becomes 00 00 01 2C.
                result.AddRange(BitConverter.GetBytes(Payload?.Length ?? 0).Reverse());
            }
            // ID length (optional)
            if (Il)
            {
                result.Add((byte)(Id?.Length ?? 0));
            }

            // Fields are written in the order type, id, payload. A null field adds no bytes, and
            // its length above was written as 0.
            if (Type != null)
                result.AddRange(Type);

            if (Id != null)
                result.AddRange(Id);

            if (Payload != null)
                result.AddRange(Payload);

            return result.ToArray();
        }
    }
}

/*
 * Round-trips single records through ToBytes and FromBytes and checks how NdefMessage.ToByteArray
 * frames records: an NDEF message TLV of tag 0x03, length, records and terminator 0xFE; no bytes
 * at all for an empty message; MB on only the first record and ME on only the last.
 */
using MelviTec.Core.Ndef;

namespace MelviTec.Tests;

public class NdefMessageTests
{
    [Theory]
    [InlineData(true, 5, null)]
    [InlineData(false, 300, null)]
    [InlineData(true, 3, new byte[] { 0x69, 0x64 })]
    public void RecordBytesRoundTrip(bool shortRecord, int payloadLength, byte[]? id)
    {
        var record = new NdefRecord
        {
            Mb = true, Me = true, Sr = shortRecord, Il = id is not null, Tnf = 0x01,
            Type = "U"u8.ToArray(), Id = id!,
            Payload = Enumerable.Range(0, payloadLength).Select(i => (byte)i).ToArray()
        };
        var bytes = record.ToBytes();
        var offset = 0;

        // FromBytes moves offset past the record, so equality with the byte count shows it read
        // exactly one record.
        var parsed = NdefRecord.FromBytes(bytes, ref offset);

        Assert.Equal(bytes.Length, offset);
        Assert.Equal((record.Mb, record.Me, record.Sr, record.Il, record.Tnf), (parsed.Mb, parsed.Me, parsed.Sr, parsed.Il, parsed.Tnf));
        Assert.Equal(record.Type, parsed.Type);
        Assert.Equal(record.Payload, parsed.Payload);
        if (id is not null) Assert.Equal(id, parsed.Id);
    }

    [Fact]
    public void EmptyMessageHasNoBytes() => Assert.Empty(new NdefMessage().ToByteArray());

    [Theory]
    [InlineData(10, new byte[] { 0x03, 0x0E })]
    [InlineData(251, new byte[] { 0x03, 0xFF, 0x00, 0xFF })]
    [InlineData(500, new byte[] { 0x03, 0xFF, 0x01, 0xFB })]
    public void MessageIsWrappedInTlvWithItsLength(int payloadLength, byte[] head)
    {
        var message = new NdefMessage();
        message.Records.Add(new NdefRecord { Tnf = 0x01, Type = "T"u8.ToArray(), Sr = payloadLength < 256, Payload = new byte[payloadLength] });

        var bytes = message.ToByteArray();
        var recordBytes = message.Records[0].ToBytes();

        Assert.Equal(head, bytes[..head.Length]);
        Assert.Equal(recordBytes, bytes[head.Length..^1]);
        Assert.Equal(0xFE, bytes[^1]);
        // A lone record carries both MB and ME (0xC0).
        Assert.Equal(0xC0, recordBytes[0] & 0xC0);
    }

    [Fact]
    public void OnlyTheFirstAndLastRecordsKeepTheirFlagsAfterAnAdd()
    {
        var message = new NdefMessage();
        message.Records.Add(NdefHelper.CreateTextRecord("a", "en"));
        // This first call marks the lone record as both first and last; the next must clear its
        // ME.
        message.ToByteArray();
        message.Records.Add(NdefHelper.CreateTextRecord("b", "en"));

        var bytes = message.ToByteArray();

        // Offset 2 skips the TLV's tag and one-byte length.
        var offset = 2;
        var records = new[] { NdefRecord.FromBytes(bytes, ref offset), NdefRecord.FromBytes(bytes, ref offset) };
        Assert.Equal([(true, false), (false, true)], records.Select(r => (r.Mb, r.Me)));
    }
}

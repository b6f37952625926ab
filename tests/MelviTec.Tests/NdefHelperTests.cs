/*
 * Compares each NdefHelper record builder's output with hand-encoded NDEF bytes, and checks that a
 * payload too long for a one-byte length clears the short-record flag.
 */
using MelviTec.Core.Ndef;

namespace MelviTec.Tests;

public class NdefHelperTests
{
    public static TheoryData<string, string> Records => new()
    {
        // header (Sr, TNF), type length, payload length, type, payload
        { "uri", "11 01 0C 55 04 6578616D706C652E636F6D" },
        { "text", "11 01 05 54 02 656E 4869" },
        { "smartposter", "11 02 19 5370 91010C5504 6578616D706C652E636F6D 51010554 02656E 4578" },
        { "vcard", "12 0A 34 746578742F7663617264 424547494E3A56434152440D0A56455253494F4E3A332E300D0A464E3A416E6E0D0A54454C3A310D0A454E443A56434152440D0A" },
        { "phone", "11 01 05 55 05 2B313233" },
        { "email", "11 01 06 55 06 6140622E63" },
        { "facetime", "11 01 0F 55 00 6661636574696D653A7840792E7A" },
    };

    [Theory]
    [MemberData(nameof(Records))]
    public void RecordsAreEncodedByteForByte(string kind, string expected)
    {
        var record = kind switch
        {
            "uri" => NdefHelper.CreateUriRecord("https://example.com"),
            "text" => NdefHelper.CreateTextRecord("Hi", "en"),
            "smartposter" => NdefHelper.CreateSmartPosterRecord("Ex", "https://example.com"),
            "vcard" => NdefHelper.CreateVCardRecordFromFields("Ann", "", "1", "", ""),
            "phone" => NdefHelper.CreatePhoneNumberRecord("+123"),
            "email" => NdefHelper.CreateEmailRecord("a@b.c"),
            _ => NdefHelper.CreateFaceTimeRecord("x@y.z"),
        };

        Assert.Equal(expected.Replace(" ", ""), Convert.ToHexString(record.ToBytes()));
    }

    [Fact]
    public void LongPayloadClearsShortRecord()
    {
        // 300 text bytes plus the status byte and en come to 303, past 255, so the four-byte
        // length is needed; 0x01 is TNF 1 with no flag bits, MB and ME included.
        var record = NdefHelper.CreateTextRecord(new string('a', 300), "en");

        Assert.False(record.Sr);
        Assert.Equal(0x01, record.ToBytes()[0]);
    }
}

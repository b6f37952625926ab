using System.Text;

namespace MelviTec.Core.Ndef;

/// <summary>
/// Builds NFC Forum records: well-known URI ("U"), Text ("T") and Smart Poster ("Sp") records, and
/// a MIME vCard record.
/// </summary>
public static class NdefHelper
{
    private const byte TnfWellKnown = 0x01;
    private const byte TnfMimeMedia = 0x02;

    /// <summary>URI identifier codes of the URI record type definition; the index is the code.</summary>
    private static readonly string[] UriPrefixes =
    [
        "", "http://www.", "https://www.", "http://", "https://", "tel:", "mailto:",
        "ftp://anonymous:anonymous@", "ftp://ftp.", "ftps://", "sftp://", "smb://", "nfs://", "ftp://",
        "dav://", "news:", "telnet://", "imap:", "rtsp://", "urn:", "pop:", "sip:", "sips:", "tftp:",
        "btspp://", "btl2cap://", "btgoep://", "tcpobex://", "irdaobex://", "file://", "urn:epc:id:",
        "urn:epc:tag:", "urn:epc:pat:", "urn:epc:raw:", "urn:epc:", "urn:nfc:"
    ];

    /// <summary>The longest known prefix becomes its code; the rest is stored as UTF-8.</summary>
    public static NdefRecord CreateUriRecord(string uri)
    {
        var code = Enumerable.Range(1, UriPrefixes.Length - 1)
            .Where(i => uri.StartsWith(UriPrefixes[i], StringComparison.Ordinal))
            .OrderByDescending(i => UriPrefixes[i].Length)
            .FirstOrDefault();
        return Create(TnfWellKnown, "U", [(byte)code, .. Encoding.UTF8.GetBytes(uri[UriPrefixes[code].Length..])]);
    }

    /// <summary>The status byte holds the language code's length (UTF-8, so bit 7 clear).</summary>
    public static NdefRecord CreateTextRecord(string text, string language)
    {
        var languageBytes = Encoding.ASCII.GetBytes(language);
        return Create(TnfWellKnown, "T", [(byte)languageBytes.Length, .. languageBytes, .. Encoding.UTF8.GetBytes(text)]);
    }

    /// <summary>The payload is a message of the URI record and a Text record holding the title.</summary>
    public static NdefRecord CreateSmartPosterRecord(string title, string uri)
    {
        var uriRecord = CreateUriRecord(uri);
        var titleRecord = CreateTextRecord(title, "en");
        uriRecord.Mb = true;
        titleRecord.Me = true;
        return Create(TnfWellKnown, "Sp", [.. uriRecord.ToBytes(), .. titleRecord.ToBytes()]);
    }

    /// <summary>A vCard 3.0; empty fields are left out.</summary>
    public static NdefRecord CreateVCardRecordFromFields(string name, string company, string phone, string email, string website)
    {
        var vcard = new StringBuilder("BEGIN:VCARD\r\nVERSION:3.0\r\n");
        foreach (var (key, value) in new[] { ("FN", name), ("ORG", company), ("TEL", phone), ("EMAIL", email), ("URL", website) })
        {
            if (!string.IsNullOrEmpty(value)) vcard.Append($"{key}:{value}\r\n");
        }
        vcard.Append("END:VCARD\r\n");
        return Create(TnfMimeMedia, "text/vcard", Encoding.UTF8.GetBytes(vcard.ToString()));
    }

    public static NdefRecord CreatePhoneNumberRecord(string phoneNumber) => CreateUriRecord("tel:" + phoneNumber);

    public static NdefRecord CreateEmailRecord(string email) => CreateUriRecord("mailto:" + email);

    public static NdefRecord CreateFaceTimeRecord(string faceTime) => CreateUriRecord("facetime:" + faceTime);

    private static NdefRecord Create(byte tnf, string type, byte[] payload) => new()
    {
        Tnf = tnf,
        Type = Encoding.ASCII.GetBytes(type),
        Payload = payload,
        Sr = payload.Length < 256
    };
}

// Stand-in for the NFC reader's firmware and a tag on it (a device these machines lack). It
// connects to a slot of Debian's vpcd virtual reader on this machine: connecting is placing the tag
// on the reader, ending is taking it away. It answers vpcd's control messages and the APDUs that
// MelviTec.Core sends, keeps the tag's pages in memory and writes them to a dump file after each
// page write.
//   usage: VirtualTag PORT MODEL DUMPFILE [DROP_AFTER_WRITES]
//   MODEL: ntag213 ntag215 ntag216 ultralight ultralightc ultralightev1-48 ultralightev1-128
//          ultralightaes, or ntag210 (a kind the app does not know)
using System.Buffers.Binary;
using System.Net.Sockets;

namespace VirtualTag;

public static class Tag
{
    private static readonly byte[] Atr = Convert.FromHexString("3B8F8001804F0CA0000003060300030000000068");
    private static readonly byte[] Ok = [0x90, 0x00];
    private static readonly byte[] SessionOk = [0xC0, 0x03, 0x00, 0x90, 0x00, 0x90, 0x00];

    /// <summary>GET_VERSION answer (null: the tag has none) and the pages a reader can read.</summary>
    private static readonly Dictionary<string, (string? Version, int Pages)> Models = new()
    {
        ["ntag213"] = ("0004040201000F03", 45),
        ["ntag215"] = ("0004040201001103", 135),
        ["ntag216"] = ("0004040201001303", 231),
        ["ntag210"] = ("0004040101000B03", 20),
        ["ultralight"] = (null, 16),
        ["ultralightc"] = (null, 44),
        ["ultralightev1-48"] = ("0004030101000B03", 20),
        ["ultralightev1-128"] = ("0004030101000E03", 41),
        ["ultralightaes"] = ("0004030104000F03", 60),
    };

    public static int Main(string[] args)
    {
        Run(int.Parse(args[0]), args[1], args[2], args.Length > 3 ? int.Parse(args[3]) : -1, CancellationToken.None);
        return 0;
    }

    /// <summary>
    /// Serves vpcd until it closes the connection, the token is cancelled (the tag is taken away),
    /// or the page write after dropAfterWrites is asked for (the tag is pulled away mid-write).
    /// </summary>
    public static void Run(int port, string model, string dumpFile, int dropAfterWrites, CancellationToken token)
    {
        var (version, pageCount) = Models[model];
        var pages = new byte[pageCount * 4];
        byte[] uid = [0x04, 0x5A, 0x3C, 0x11, 0x22, 0x33, 0x44];
        uid[..3].CopyTo(pages, 0);
        uid[3..].CopyTo(pages, 4);
        var writes = 0;

        using var client = new TcpClient();
        client.Connect("127.0.0.1", port);
        using var stream = client.GetStream();
        using var _ = token.Register(client.Close);
        try
        {
            while (Receive(stream) is { } message)
            {
                if (message.Length == 1)
                {
                    if (message[0] == 0x04) Send(stream, Atr);
                    continue;
                }
                var isWrite = message[1] == 0xD6;
                if (isWrite && writes == dropAfterWrites) return;
                Send(stream, Answer(message, version, pages));
                if (isWrite)
                {
                    writes++;
                    File.WriteAllBytes(dumpFile, pages);
                }
            }
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
        }
    }

    private static byte[] Answer(byte[] apdu, string? version, byte[] pages)
    {
        var getVersion = version is null ? null : Convert.FromHexString(version);
        int page = apdu[3], pageCount = pages.Length / 4;
        return (apdu[0], apdu[1], apdu[2]) switch
        {
            // A direct command to the reader's chip: InCommunicateThru GET_VERSION.
            (0xFF, 0x00, 0x00) => getVersion is null ? [0xD5, 0x43, 0x01, .. Ok] : [0xD5, 0x43, 0x00, .. getVersion, .. Ok],
            // A transparent session; P2 1 is the transceive that carries GET_VERSION.
            (0xFF, 0xC2, 0x00) when apdu[3] == 0x01 => getVersion is null
                ? [0xC0, 0x03, 0x00, 0x90, 0x00, 0x92, 0x01, 0x00, 0x96, 0x02, 0x00, 0x00, 0x97, 0x01, 0x00, .. Ok]
                : [0xC0, 0x03, 0x00, 0x90, 0x00, 0x92, 0x01, 0x00, 0x96, 0x02, 0x00, 0x00, 0x97, 0x08, .. getVersion, .. Ok],
            (0xFF, 0xC2, 0x00) => SessionOk,
            (0xFF, 0xCA, 0x00) => [.. pages[..3], .. pages[4..8], .. Ok],
            (0xFF, 0xB0, 0x00) when page < pageCount => [.. Read(pages, page, apdu[4] == 0 ? 16 : apdu[4]), .. Ok],
            (0xFF, 0xD6, 0x00) when page < pageCount && apdu.Length == 9 => Write(pages, page, apdu[5..9]),
            (0xFF, 0xB0 or 0xD6, 0x00) => [0x63, 0x00],
            _ => [0x6D, 0x00]
        };
    }

    /// <summary>A read past the last page wraps round to page 0, as on the tag.</summary>
    private static byte[] Read(byte[] pages, int page, int length) =>
        Enumerable.Range(page * 4, length).Select(i => pages[i % pages.Length]).ToArray();

    private static byte[] Write(byte[] pages, int page, byte[] data)
    {
        data.CopyTo(pages, page * 4);
        return Ok;
    }

    private static byte[]? Receive(NetworkStream stream)
    {
        var length = new byte[2];
        if (!ReadAll(stream, length)) return null;
        var message = new byte[BinaryPrimitives.ReadUInt16BigEndian(length)];
        return ReadAll(stream, message) ? message : null;
    }

    private static bool ReadAll(NetworkStream stream, byte[] buffer)
    {
        for (var read = 0; read < buffer.Length;)
        {
            var n = stream.Read(buffer, read, buffer.Length - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    private static void Send(NetworkStream stream, byte[] data)
    {
        var length = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)data.Length);
        stream.Write([.. length, .. data]);
    }
}

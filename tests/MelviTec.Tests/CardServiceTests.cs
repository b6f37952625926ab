/*
 * Exercises card writing and PC/SC access against pcscd's vpcd virtual reader, with VirtualTag run
 * on a background task as the card. Reader.Place starts a tag that connects to the vpcd port, and
 * Reader.Remove cancels it and polls pcscd until the reader shows empty, so one test's tag is gone
 * before the next begins. The collection turns off parallel runs because these tests share one
 * reader slot. The write tests judge the outcome by the results CardService reports and by the
 * dump file that VirtualTag rewrites after each page write.
 */
using MelviTec.Core.Card;
using MelviTec.Core.Ndef;
using MelviTec.Core.Pcsc;
using MelviTec.Core.Services;
using PCSC;
using PCSC.Iso7816;
using VirtualTag;

namespace MelviTec.Tests;

/// <summary>Tests that use pcscd's vpcd reader, one at a time.</summary>
[CollectionDefinition(nameof(Reader), DisableParallelization = true)]
public class Reader
{
    /// <summary>
    /// PcscServiceListsTheVpcdReaders expects this name followed by the one for slot 01.
    /// </summary>
    public const string Name = "CIRCLE CIR315 PICC 00 00";
    /// <summary>
    /// The tag connects to this port on 127.0.0.1.
    /// </summary>
    public const int Port = 35963;

    /// <summary>Places a tag of the model on the reader until the returned source is cancelled.</summary>
    public static (CancellationTokenSource Remove, Task Tag) Place(string model, string dump, int dropAfterWrites = -1)
    {
        var remove = new CancellationTokenSource();
        // Tag.Run blocks until vpcd closes the link or the token closes the socket, so it runs on
        // the thread pool and the task ends once the tag is taken away.
        return (remove, Task.Run(() => Tag.Run(Port, model, dump, dropAfterWrites, remove.Token)));
    }

    /// <summary>Takes the tag away and waits until pcscd sees the reader empty.</summary>
    public static async Task Remove((CancellationTokenSource Remove, Task Tag) tag)
    {
        tag.Remove.Cancel();
        await tag.Tag;
        using var context = ContextFactory.Instance.Establish(SCardScope.System);
        // Gives up after 50 tries of 100 ms, about five seconds, and returns even if a card is
        // still seen.
        for (var tries = 0; tries < 50 && HasCard(context); tries++) await Task.Delay(100);
    }

    /// <summary>Whether pcscd sees a card on the reader: a connect succeeds only then.</summary>
    public static bool HasCard(ISCardContext context)
    {
        // ConnectReader throws InvalidOperationException through Native.Check on any nonzero
        // result, so every connect failure counts as no card, not only an empty reader.
        try { context.ConnectReader(Name, SCardShareMode.Shared, SCardProtocol.Any).Dispose(); return true; }
        catch (InvalidOperationException) { return false; }
    }
}

[Collection(nameof(Reader))]
public class CardServiceTests
{
    /// <summary>
    /// GetTempFileName creates the file; Write deletes it first, so its existence afterwards shows
    /// that the tag took a page write.
    /// </summary>
    private readonly string _dump = Path.GetTempFileName();

    private async Task<List<PiccResult>> Write(string model, byte[] message, int dropAfterWrites = -1)
    {
        File.Delete(_dump);
        var results = new List<PiccResult>();
        var done = new TaskCompletionSource();
        var service = new CardService();
        service.EstablishCardContext();
        // Write is awaited before the tag is placed, so the service is already waiting when the
        // tag arrives; each result is kept, and the first that is not Present ends the wait.
        await service.Write(Reader.Name, message, result =>
        {
            results.Add(result);
            if (result is not Present) done.TrySetResult();
            return Task.CompletedTask;
        });
        var tag = Reader.Place(model, _dump, dropAfterWrites);
        // Throws TimeoutException if no final result comes within 30 seconds.
        await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await Reader.Remove(tag);
        return results;
    }

    /// <summary>
    /// Byte i is i * 7 cut to a byte, so byte 40 is 280 &amp; 0xFF = 0x18; a shifted or lost byte
    /// shows up in the page comparison.
    /// </summary>
    private static byte[] Message(int length) => Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray();

    /// <summary>
    /// Page 3, bytes 12 to 15, must hold the capability container E1 10, size, 00, where the size
    /// counts 8-byte units: 0x3F is 504 bytes and 0x12 is 144. The message starts at page 4, byte
    /// 16.
    /// </summary>
    [Theory]
    [InlineData("ntag215", 300, 0x3F)]
    [InlineData("ultralightc", 100, 0x12)]
    public async Task WritesTheMessageFromPageFour(string model, int length, byte sizeByte)
    {
        var message = Message(length);

        var results = await Write(model, message);

        Assert.Equal([typeof(Present), typeof(Success)], results.Select(r => r.GetType()));
        var pages = File.ReadAllBytes(_dump);
        Assert.Equal(new byte[] { 0xE1, 0x10, sizeByte, 0x00 }, pages[12..16]);
        Assert.Equal(message, pages[16..(16 + length)]);
    }

    [Fact]
    public async Task MessageLargerThanTheTagLeavesItUntouched()
    {
        var results = await Write("ntag213", Message(145));

        // 145 bytes exceed NTAG213's 144, and since no page write is made the dump file is never
        // created.
        Assert.Equal(new NotEnoughUserMemory(144), results[^1]);
        Assert.False(File.Exists(_dump));
    }

    [Fact]
    public async Task UnknownTagIsNotSupported()
    {
        // VirtualTag answers ntag210's GET_VERSION with a version the app does not know.
        var results = await Write("ntag210", Message(10));

        Assert.IsType<NfcTagNotSupported>(results[^1]);
    }

    [Fact]
    public async Task TagPulledAwayMidWriteInterruptsTheWrite()
    {
        // The tag ends the connection when the fourth page write is asked for, after three have
        // succeeded.
        var results = await Write("ntag215", Message(100), dropAfterWrites: 3);

        Assert.IsType<WriteOperationInterrupted>(results[^1]);
    }

    [Fact]
    public async Task PcscServiceListsTheVpcdReaders()
    {
        var readers = new TaskCompletionSource<string[]>();
        // TrySetResult keeps only the first reader list reported.
        var service = new PcscService { ReadersCountChanged = r => readers.TrySetResult(r) };

        service.StartMonitorDeviceEvents();
        try
        {
            Assert.Equal([Reader.Name, "CIRCLE CIR315 PICC 00 01"], await readers.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            service.StopMonitorDeviceEvents();
        }
    }

    [Fact]
    public void Cir215ReaderAsksTheReaderChipForTheVersion()
    {
        // Cir215Context stands in for PC/SC, so this needs no pcscd; its Transmit asserts the
        // exact command sent.
        var reader = new PiccReader { Context = new Cir215Context(), Name = "CIRCLE CIR215 PICC" };

        // 0x13 here is the storage byte of the NTAG216 version that Cir215Context returns.
        Assert.Equal(Tuple.Create<byte, byte>(0x04, 0x13), reader.GetProductTypeAndStorage());
    }

    [Fact]
    public async Task ReaderConnectsOnItsFirstCommand()
    {
        using var context = ContextFactory.Instance.Establish(SCardScope.System);
        var tag = Reader.Place("ntag215", _dump);
        await Ui.Until(() => Reader.HasCard(context), "the tag is on the reader");
        var reader = new PiccReader { Context = context, Name = Reader.Name };

        // No connect comes before this call; the first command itself must open the connection,
        // and 0x11 is the storage byte of ntag215's version.
        var productTypeAndStorage = reader.GetProductTypeAndStorage();
        reader.Disconnect();
        await Reader.Remove(tag);

        Assert.Equal(Tuple.Create<byte, byte>(0x04, 0x11), productTypeAndStorage);
    }

    [Fact]
    public async Task ReaderMonitorGoesOnAfterItsCallbackThrows()
    {
        var events = 0;
        var monitor = new PcscMonitorReaderEvents();
        // The callback throws on every call, so a second count proves the monitor kept reporting
        // after the first throw.
        monitor.Start([Reader.Name], (_, _) =>
        {
            Interlocked.Increment(ref events);
            throw new InvalidOperationException();
        });
        // The first event is the state of the empty reader.
        await Ui.Until(() => events == 1, "the reader's state is reported");

        var tag = Reader.Place("ntag215", _dump);
        await Ui.Until(() => events == 2, "the tag is reported");
        monitor.Stop();
        await Reader.Remove(tag);
    }

    /// <summary>A reader whose chip answers InCommunicateThru GET_VERSION for an NTAG216.</summary>
    private sealed class Cir215Context : ISCardContext, ICardReader
    {
        public SCardProtocol Protocol => SCardProtocol.T1;
        public string[] GetReaders() => ["CIRCLE CIR215 PICC"];
        public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol) => this;
        public void Disconnect(SCardReaderDisposition disposition) { }
        public void Dispose() { }

        public int Transmit(nint sendPci, byte[] sendBuffer, int sendBufferLength, SCardPCI receivePci, byte[] receiveBuffer, int receiveBufferLength)
        {
            // FF 00 00 00 03 sends three bytes straight to the reader chip; D4 42 60 is
            // InCommunicateThru carrying GET_VERSION.
            Assert.Equal(Convert.FromHexString("FF00000003D44260"), sendBuffer[..sendBufferLength]);
            // D5 43 is the chip's reply, 00 its status, then the eight-byte NTAG216 version and
            // status word 9000.
            byte[] answer = Convert.FromHexString("D543000004040201001303" + "9000");
            answer.CopyTo(receiveBuffer, 0);
            return answer.Length;
        }
    }
}

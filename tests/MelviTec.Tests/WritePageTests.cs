/*
 * Tests the write page end to end: each test clears and stores records, sets or removes the
 * ReaderName preference, reopens the page with its popups closed, then checks the write button
 * text, the popups and the bytes written to a tag. Reader.Place and Reader.Remove bracket each
 * tag, and the dump file is read as that tag's memory. Popups are taken from the page resources by
 * key.
 */
using MelviTec.Core.Ndef;
using MelviTec.Core.Services;
using MelviTec.Data;
using MelviTec.Models;
using MelviTec.PageModels;
using MelviTec.Pages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Syncfusion.Maui.Toolkit.Popup;
using static MelviTec.Tests.Pages;

namespace MelviTec.Tests;

[Collection(nameof(Reader))]
public class WritePageTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own dump path.
    /// </summary>
    private readonly string _dump = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.bin");

    private static T Service<T>() where T : notnull => Ui.Host.App.Services.GetRequiredService<T>();

    /// <summary>Stores the records, chooses the reader and shows the write page afresh.</summary>
    private static async Task<WritePage> Open(string? readerName, params (string Type, string Payload)[] records)
    {
        await ClearRecords();
        foreach (var (type, payload) in records)
            await Service<PayloadRecordRepository>().SaveItemAsync(new PayloadRecord { Type = type, Icon = "", Payload = payload });
        if (readerName is null) Preferences.Remove("ReaderName");
        else Preferences.Set("ReaderName", readerName);
        // Visiting settings first makes the write route a real page change, so the write page
        // appears again after the records and preference were changed.
        await Ui.GoTo<SettingsPage>("//settings");
        var page = await Ui.GoTo<WritePage>("//write");
        // Closing every popup means the IsOpen checks that follow reflect only this test's
        // actions.
        foreach (var popup in Popups(page)) popup.IsOpen = false;
        return page;
    }

    /// <summary>
    /// The order gives the indices the tests use: 0 modal, 1 success, 2 and 3 the two failure
    /// notifications.
    /// </summary>
    private static readonly string[] PopupKeys = ["Modal", "SuccessNotification", "FailedNotification", "FailedNotification2"];

    private static SfPopup[] Popups(WritePage page) => PopupKeys.Select(key => (SfPopup)page.Resources[key]).ToArray();

    private static async Task<Button> WriteButton(WritePage page, string text)
    {
        var button = ActionButton(page);
        // The button text updates after the page appears, so it is polled the same way Ui.Until
        // polls.
        for (var i = 0; i < 200 && button.Text != text; i++) await Task.Delay(50);
        Assert.Equal(text, button.Text);
        return button;
    }

    /// <summary>
    /// 19 bytes is one URI record of 16 bytes (3 header, 1 type, prefix code plus "example.com")
    /// plus the 2-byte NDEF TLV header and the 1-byte terminator.
    /// </summary>
    [Theory]
    [InlineData(null, false, "Reader not assigned. Go to settings to choose a reader", false)]
    [InlineData("CIRCLE CIR315 PICC 00 07", true, "Assigned reader not found. Reconnect or select a new one", false)]
    [InlineData(Reader.Name, false, "Write / 0 bytes", false)]
    [InlineData(Reader.Name, true, "Write / 19 bytes", true)]
    public Task WriteButtonShowsTheReaderAndMessageSize(string? readerName, bool withRecord, string text, bool enabled) => Ui.Run(async () =>
    {
        var page = await Open(readerName, withRecord ? [("URI", "https://example.com")] : []);

        Assert.Equal(enabled, (await WriteButton(page, text)).IsEnabled);
    });

    [Fact]
    public Task WritesTheStoredRecordsOntoTheTag() => Ui.Run(async () =>
    {
        var page = await Open(Reader.Name, ("URI", "https://example.com"), ("Text", "Hello"));
        var (modal, success) = (Popups(page)[0], Popups(page)[1]);
        Ui.Click(await WriteButton(page, "Write / 31 bytes"));
        // The modal opens on the click, before any tag is placed.
        Assert.True(modal.IsOpen);

        var tag = Reader.Place("ntag215", _dump);
        await Ui.Until(() => success.IsOpen, "the success notification shows");
        await Reader.Remove(tag);

        Assert.False(modal.IsOpen);
        Assert.True(Ui.View<ActivityIndicator>(modal).IsVisible);
        var pages = File.ReadAllBytes(_dump);
        // Byte 16 is the start of user memory at page 4; 0x03 opens the NDEF message TLV, and 28
        // is the URI record's 16 bytes plus the "Hello" text record's 12, which with the 3 TLV
        // bytes gives the 31 on the button.
        Assert.Equal([0x03, 28], pages[16..18]);
        var offset = 18;
        var records = new[] { NdefRecord.FromBytes(pages, ref offset), NdefRecord.FromBytes(pages, ref offset) };
        Assert.Equal(NdefHelper.CreateUriRecord("https://example.com").Payload, records[0].Payload);
        Assert.Equal(NdefHelper.CreateTextRecord("Hello", "en").Payload, records[1].Payload);
        // 0xFE is the terminator TLV right after the message.
        Assert.Equal(0xFE, pages[offset]);
    });

    /// <summary>
    /// 150 'a' characters make a 157-byte text record, plus 3 TLV bytes gives 160, more than the
    /// 144 the message reports; the notification index picks which failure popup should open.
    /// </summary>
    [Theory]
    [InlineData("ntag213", 150, "Write / 160 bytes", 3, "Insufficient user memory.\nMax. memory size available: 144 bytes")]
    [InlineData("ntag210", 5, "Write / 15 bytes", 2, "NFC tag not supported")]
    public Task FailedWriteShowsWhy(string model, int textLength, string buttonText, int notification, string message) => Ui.Run(async () =>
    {
        var page = await Open(Reader.Name, ("Text", new string('a', textLength)));
        Ui.Click(await WriteButton(page, buttonText));

        var tag = Reader.Place(model, _dump);
        var shown = Popups(page)[notification];
        await Ui.Until(() => shown.IsOpen, "the failure notification shows");
        await Reader.Remove(tag);

        Assert.Contains(message, Ui.Texts(shown.Content));
        // A missing dump file shows that nothing was written to the tag.
        Assert.False(File.Exists(_dump));
    });

    [Fact]
    public Task CancelClosesThePopupAndStopsWriting() => Ui.Run(async () =>
    {
        var page = await Open(Reader.Name, ("Text", "Hello"));
        var modal = Popups(page)[0];
        Ui.Click(await WriteButton(page, "Write / 15 bytes"));
        Ui.Click(Ui.View<Button>(modal));
        await Ui.Until(() => !modal.IsOpen, "the popup closes");

        // Deleting first means a file found later could only come from this placement.
        File.Delete(_dump);
        var tag = Reader.Place("ntag215", _dump);
        // The pause gives the app time to write if it were still waiting for a tag.
        await Task.Delay(1500);
        await Reader.Remove(tag);

        Assert.False(File.Exists(_dump));
    });

    [Fact]
    public Task ReaderLeavingTheListClosesThePopup() => Ui.Run(async () =>
    {
        var page = await Open(Reader.Name, ("Text", "Hello"));
        var modal = Popups(page)[0];
        Ui.Click(await WriteButton(page, "Write / 15 bytes"));

        // Calling the delegate directly with a list that lacks Reader.Name is treated as the
        // chosen reader leaving; the delegate must already be set or this throws.
        Service<IPcscService>().ReadersCountChanged!(["CIRCLE CIR315 PICC 00 01"]);

        var failed = Popups(page)[2];
        await Ui.Until(() => failed.IsOpen, "the failure notification shows");
        Assert.False(modal.IsOpen);
        Assert.Contains("Reader removed. Reconnect to continue", Ui.Texts(failed.Content));
    });
}

/*
 * Drives the app's UI for each kind of record: adds one through the add page and the kind's
 * editor, finds it on the write page by the text it shows, reopens it and checks its fields load,
 * changes the first field and updates, then deletes it with the editor's first toolbar item.
 * ClearRecords runs first so earlier records do not interfere.
 */
using MelviTec.Pages;
using Microsoft.Maui.Controls;
using static MelviTec.Tests.Pages;

namespace MelviTec.Tests;

[Collection(nameof(Reader))]
public class RecordTests
{
    [Theory]
    [InlineData("URI", new[] { "https://example.com" }, "https://example.com")]
    [InlineData("Text", new[] { "Hello" }, "Hello")]
    [InlineData("URI and Title", new[] { "https://example.com", "Example" }, "https://example.com\nExample")]
    [InlineData("Contact", new[] { "Ann", "", "123", "", "" }, "Ann\n123")]
    [InlineData("Phone Number", new[] { "+123" }, "+123")]
    [InlineData("Email", new[] { "ann@example.com" }, "ann@example.com")]
    [InlineData("FaceTime", new[] { "ann@example.com" }, "ann@example.com")]
    public Task RecordIsAddedListedUpdatedAndDeleted(string kind, string[] fields, string shown) => Ui.Run(async () =>
    {
        await ClearRecords();
        var write = await Ui.GoTo<WritePage>("//write");
        Ui.Click(Ui.View<Button>(write));
        var add = await Ui.Host.WaitForPageAsync<AddRecordPage>();
        Ui.Click(MauiHost.Host.Views(add).OfType<Button>().Single(b => b.Text == kind));
        await Ui.Until(() => Shell.Current.CurrentPage is not AddRecordPage, $"{kind} editor opens");
        var editor = Shell.Current.CurrentPage;
        Fill(editor, fields);
        Ui.Click(ActionButton(editor));

        write = await Ui.Host.WaitForPageAsync<WritePage>();
        // When no record shows that text, the whole write page is searched for the kind.
        Assert.Contains(kind, Ui.Texts((Element?)Record(write, shown) ?? write));
        editor = await OpenRecord(write, shown);
        await Ui.Until(() => Inputs(editor)[0].Text == fields[0], "the record's fields load");
        Assert.Equal(fields, Inputs(editor).Select(i => i.Text ?? ""));
        Assert.Equal("Update", ActionButton(editor).Text);
        Inputs(editor)[0].Text = fields[0] + "x";
        Ui.Click(ActionButton(editor));

        write = await Ui.Host.WaitForPageAsync<WritePage>();
        var updated = fields[0] + "x" + shown[fields[0].Length..];
        editor = await OpenRecord(write, updated);
        await Ui.Until(() => Inputs(editor)[0].Text == fields[0] + "x", "the updated record loads");
        ((IMenuItemController)editor.ToolbarItems[0]).Activate();

        write = await Ui.Host.WaitForPageAsync<WritePage>();
        // An empty record stack means the delete removed the only record.
        await Ui.Until(() => Stack(write).Children.Count == 0, "the record is deleted");
    });
}

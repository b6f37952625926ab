/*
 * Checks two page behaviours through the running app: each editor route keeps its action button
 * disabled for the given invalid field values, and the settings page lists both readers, stores
 * the picked one under the ReaderName preference and shows the version.
 */
using MelviTec.Pages;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using static MelviTec.Tests.Pages;

namespace MelviTec.Tests;

/// <summary>
/// Sharing the Reader collection with the write page tests stops xUnit from running them in
/// parallel, since both change the same preferences.
/// </summary>
[Collection(nameof(Reader))]
public class SettingsAndValidationTests
{
    [Theory]
    [InlineData("wellknowntext", new[] { "  " })]
    [InlineData("email", new[] { "ann@" })]
    [InlineData("wellknownsmartposteruri", new[] { "https://example.com", "" })]
    [InlineData("wellknownsmartposteruri", new[] { "", "Example" })]
    public Task AddStaysDisabledOnInvalidInput(string route, string[] fields) => Ui.Run(async () =>
    {
        // Relative routes are pushed onto the current navigation stack, so the test first returns
        // to the write tab's root.
        await Shell.Current.GoToAsync("//write");
        await Shell.Current.GoToAsync(route);
        var editor = Shell.Current.CurrentPage;
        Fill(editor, fields);

        Assert.False(ActionButton(editor).IsEnabled);
    });

    [Fact]
    public Task SettingsListsTheReadersAndSavesTheChoice() => Ui.Run(async () =>
    {
        Preferences.Remove("ReaderName");
        await Shell.Current.GoToAsync("//write");
        var settings = await Ui.GoTo<SettingsPage>("//settings");
        var picker = Ui.View<Picker>(settings);
        // The reader list fills in after the page appears, so the test waits for both entries
        // before selecting.
        await Ui.Until(() => picker.Items.Count == 2, "the readers are listed");

        picker.SelectedIndex = 1;

        Assert.Equal([Reader.Name, "CIRCLE CIR315 PICC 00 01"], picker.Items);
        Assert.Equal("CIRCLE CIR315 PICC 00 01", Preferences.Get("ReaderName", ""));
        Assert.Contains("Version 1.0.0", Ui.Texts(settings));
    });
}

/*
 * Helpers that let the tests run on the app's UI thread, navigate by Shell route and wait for a
 * page, find views by type and position, press buttons, fill inputs and open or delete stored
 * records. Lookups go through Host.Views, so "first" and "last" follow the order in which that
 * method returns views.
 */
using MauiHost;
using MelviTec.Data;
using MelviTec.Pages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using static MauiHost.Host;

namespace MelviTec.Tests;

/// <summary>Drives the app on the MAUI platform stand-in, on its UI thread, with its own data folder.</summary>
public static class Ui
{
    /// <summary>
    /// The static constructor runs before any Ui member is used, so the variable is set before
    /// Start first creates the host.
    /// </summary>
    static Ui() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);

    public static MauiHost.Host Host => Start();

    public static Task Run(Func<Task> action) => Host.InvokeAsync(action);

    public static async Task<T> GoTo<T>(string route) where T : Page
    {
        await Shell.Current.GoToAsync(route);
        // After the route change finishes, this waits until the host reports a page of type T and
        // returns it.
        return await Host.WaitForPageAsync<T>();
    }

    /// <summary>
    /// ElementAt throws when fewer than index + 1 views of type T exist, which fails the test at
    /// once.
    /// </summary>
    public static T View<T>(Element element, int index = 0) where T : Element => Host.Views(element).OfType<T>().ElementAt(index);

    public static IEnumerable<string> Texts(Element element) => Host.Views(element).OfType<Label>().Select(l => l.Text);

    public static void Click(Button button) => ((IButtonController)button).SendClicked();

    public static async Task Until(Func<bool> condition, string what)
    {
        // Polls every 50 ms up to 200 times, about ten seconds; the final check evaluates the
        // condition once more so a timeout fails with the given description.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition(), what);
    }
}

public static class Pages
{
    public static List<InputView> Inputs(Page page) => Host.Views(page).OfType<InputView>().ToList();

    public static void Fill(Page page, string[] values)
    {
        // Zip stops at the shorter list, so inputs beyond the given values keep their text and
        // extra values are ignored.
        foreach (var (input, value) in Inputs(page).Zip(values)) input.Text = value;
    }

    /// <summary>
    /// Relies on the page's action button being the last button returned.
    /// </summary>
    public static Button ActionButton(Page page) => Host.Views(page).OfType<Button>().Last();

    /// <summary>The record's view on the write page, found by the text it shows.</summary>
    public static Border? Record(WritePage page, string text) =>
        Stack(page).Children.OfType<Border>().FirstOrDefault(b => Ui.Texts(b).Contains(text));

    public static VerticalStackLayout Stack(WritePage page) => page.FindByName<VerticalStackLayout>("RecordsStackLayout");

    public static async Task<Page> OpenRecord(WritePage page, string text)
    {
        await Ui.Until(() => Record(page, text) is not null, $"the write page lists {text}");
        // Runs the record's first tap recognizer command with its parameter, as a tap on the
        // record would.
        var tap = (TapGestureRecognizer)Record(page, text)!.GestureRecognizers[0];
        tap.Command!.Execute(tap.CommandParameter);
        await Ui.Until(() => Shell.Current.CurrentPage is not WritePage, $"{text} opens");
        return Shell.Current.CurrentPage;
    }

    public static async Task ClearRecords()
    {
        var repository = Ui.Host.App.Services.GetRequiredService<PayloadRecordRepository>();
        // Deletes every stored record one at a time from the list taken before any deletion.
        foreach (var record in await repository.ListAsync()) await repository.DeleteItemAsync(record);
    }
}

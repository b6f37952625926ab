using MauiHost;
using Microsoft.Maui.Controls;

namespace MelviTec.Tests;

/// <summary>Drives the app on the MAUI platform stand-in, on its UI thread, with its own data folder.</summary>
public static class Ui
{
    static Ui() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);

    public static Host Host => Host.Start();

    public static Task<T> Run<T>(Func<Task<T>> action) => Host.InvokeAsync(action);

    public static Task Run(Func<Task> action) => Host.InvokeAsync(action);

    public static async Task<T> GoTo<T>(string route) where T : Page
    {
        await Shell.Current.GoToAsync(route);
        return await Host.WaitForPageAsync<T>();
    }

    public static T View<T>(Element element, int index = 0) where T : Element => Host.Views(element).OfType<T>().ElementAt(index);

    public static IEnumerable<string> Texts(Element element) => Host.Views(element).OfType<Label>().Select(l => l.Text);

    public static void Click(Button button) => ((IButtonController)button).SendClicked();

    public static async Task Until(Func<bool> condition, string what)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition(), what);
    }
}

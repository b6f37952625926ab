/*
 * Checks, for each of ten routes, that going from the write tab to the route ends on the expected
 * page type, and that the first child of that page's title view is a label with the application's
 * Title1 style. The Reader collection runs it one at a time with the reader tests.
 */
using MelviTec.Pages;
using MelviTec.Pages.Records;
using Microsoft.Maui.Controls;

namespace MelviTec.Tests;

[Collection(nameof(Reader))]
public class AppTests
{
    [Theory]
    [InlineData("//write", typeof(WritePage))]
    [InlineData("//settings", typeof(SettingsPage))]
    [InlineData("addrecord", typeof(AddRecordPage))]
    [InlineData("wellknownuri", typeof(WellKnownUriPage))]
    [InlineData("wellknowntext", typeof(WellKnownTextPage))]
    [InlineData("wellknownsmartposteruri", typeof(WellKnownSmartPosterUriPage))]
    [InlineData("contact", typeof(ContactPage))]
    [InlineData("phonenumber", typeof(PhoneNumberPage))]
    [InlineData("email", typeof(EmailPage))]
    [InlineData("facetime", typeof(FaceTimePage))]
    public Task EveryTabAndRouteOpensItsStyledPage(string route, Type pageType) => Ui.Run(async () =>
    {
        // Starting at the write tab each time puts relative routes such as addrecord on a known
        // stack.
        await Shell.Current.GoToAsync("//write");
        await Shell.Current.GoToAsync(route);
        await Ui.Until(() => Shell.Current.CurrentPage?.GetType() == pageType, $"{route} opens {pageType.Name}");
        var page = Shell.Current.CurrentPage;

        // The title view must be a Grid whose first child is a Label, or these casts throw.
        var title = (Label)((Grid)Shell.GetTitleView(page)).Children[0];
        Assert.Same(Application.Current!.Resources["Title1"], title.Style);
    });
}

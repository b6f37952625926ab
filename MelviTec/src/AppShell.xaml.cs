/*
 * Sets up the app's Shell and registers the route names that Shell navigation uses to reach the
 * add-record page and each record-type page. It also offers a static helper that shows a short
 * toast message.
 */
using CommunityToolkit.Maui.Alerts;
using MelviTec.Pages;
using MelviTec.Pages.Records;

namespace MelviTec;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
        // A route name has to match the string given to Shell navigation, since Shell finds the
        // page type only through this registration.
        Routing.RegisterRoute("addrecord", typeof(AddRecordPage));
        Routing.RegisterRoute("wellknownuri", typeof(WellKnownUriPage));
        Routing.RegisterRoute("wellknowntext", typeof(WellKnownTextPage));
        Routing.RegisterRoute("wellknownsmartposteruri", typeof(WellKnownSmartPosterUriPage));
        Routing.RegisterRoute("contact", typeof(ContactPage));
        Routing.RegisterRoute("phonenumber", typeof(PhoneNumberPage));
        Routing.RegisterRoute("email", typeof(EmailPage));
        Routing.RegisterRoute("facetime", typeof(FaceTimePage));
    }

    /// <summary>
    /// Static, so any page model can show a notice without holding a reference to the Shell.
    /// </summary>
    public static async Task DisplayToastAsync(string message)
    {
        await Toast.Make(message).Show();
    }
}

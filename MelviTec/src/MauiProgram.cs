/*
 * Builds the app: it registers the app type, the toolkit extensions and two icon fonts, then fills
 * the dependency container with services and pages. The data, error, card and NDEF services, along
 * with the write and settings pages and their models, are singletons, so each is created once and
 * keeps its state for the app's lifetime. Every record-editing page and model is transient, so
 * each resolution gives a new instance.
 */
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Markup;
using MelviTec.Core.Ndef;
using MelviTec.Core.Services;
using MelviTec.Data;
using MelviTec.PageModels;
using MelviTec.Pages;
using MelviTec.Pages.Records;
using MelviTec.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using Syncfusion.Maui.Toolkit.Hosting;

namespace MelviTec;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .UseMauiCommunityToolkitMarkup()
            .ConfigureSyncfusionToolkit()
            .ConfigureFonts(fonts =>
            {
                // The second argument is the alias that XAML uses to choose the font.
                fonts.AddFont("FluentSystemIcons-Regular.ttf", "FluentUI");
                fonts.AddFont("MaterialIcons-Regular.ttf", "MaterialIcon");
            });

        builder.Services.AddSingleton<PayloadRecordRepository>();
        builder.Services.AddSingleton<ModalErrorHandler>();
        // These are registered by interface, so consumers that ask for IPcscService or
        // ICardService all receive the one shared instance.
        builder.Services.AddSingleton<IPcscService, PcscService>();
        builder.Services.AddSingleton<ICardService, CardService>();
        builder.Services.AddSingleton<INdefMessage, NdefMessage>();

        builder.Services.AddSingleton<WritePage>();
        builder.Services.AddSingleton<WritePageModel>();
        builder.Services.AddSingleton<SettingsPage>();
        builder.Services.AddSingleton<SettingsPageModel>();

        // A transient page is created afresh each time the container resolves it, for example on
        // each navigation to its route.
        builder.Services.AddTransient<AddRecordPage>();
        builder.Services.AddTransient<AddRecordPageModel>();
        builder.Services.AddTransient<WellKnownUriPage>();
        builder.Services.AddTransient<WellKnownUriPageModel>();
        builder.Services.AddTransient<WellKnownTextPage>();
        builder.Services.AddTransient<WellKnownTextPageModel>();
        builder.Services.AddTransient<WellKnownSmartPosterUriPage>();
        builder.Services.AddTransient<WellKnownSmartPosterUriPageModel>();
        builder.Services.AddTransient<ContactPage>();
        builder.Services.AddTransient<ContactPageModel>();
        builder.Services.AddTransient<PhoneNumberPage>();
        builder.Services.AddTransient<PhoneNumberPageModel>();
        builder.Services.AddTransient<EmailPage>();
        builder.Services.AddTransient<EmailPageModel>();
        builder.Services.AddTransient<FaceTimePage>();
        builder.Services.AddTransient<FaceTimePageModel>();

        return builder.Build();
    }
}

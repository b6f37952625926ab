using MelviTec.Controls;
using MelviTec.PageModels;
using MelviTec.Services;
using Syncfusion.Maui.Toolkit.EffectsView;

namespace MelviTec.Pages;

public partial class WritePage : ContentPage
{
    public WritePage(WritePageModel model, IUserInteractionService userInteractionService)
    {
        InitializeComponent();
        // Set after InitializeComponent so the compiled bindings resolve against the model.
        BindingContext = model;
        // The interaction service holds this page so it can show the popups declared in its
        // resources.
        userInteractionService.WritePage = this;
    }
}
